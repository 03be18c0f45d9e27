/*
 * Stores a Celsius temperature, maps it to a 0–1 fraction of the server's transition range, and
 * formats it in the client's chosen unit.
 */
using System.Globalization;

namespace VS_ImmersiveBodyTemperature {
	public record Temperature(bool IsModifier = true) {
		public bool IsModifier { get; init; } = IsModifier;
		public float Value { get; set; } = 0;

		public float GetTemperatureTransition() {
			(float minHypo, float hyperMin) = ModConfigServer.Instance.GetTemperatureTransitionRange();
			float range = hyperMin - minHypo;
			// With bounds 30 and 40, a Value of 35 gives 0.5, and values outside the range clamp
			// to 0 or 1.
			float res = (Value - minHypo) / range;
			return Vintagestory.API.MathTools.GameMath.Clamp(res, 0, 1);
		}

		public override string ToString() {
			if (!ModConfigClient.Instance.UseFahrenheit)
				return string.Format(CultureInfo.InvariantCulture, "{0:0.0}°C", Value);
			float temp = Value * 9f / 5f;
			// Only absolute temperatures get the 32° offset; a modifier is a difference, so it is
			// only scaled by 9/5.
			if (!IsModifier)
				temp += 32;
			return string.Format(CultureInfo.InvariantCulture, "{0:0.0}°F", temp);
		}

	}
}
