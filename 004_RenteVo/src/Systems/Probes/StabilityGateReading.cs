namespace RenteVo.Systems.Probes
{
    /// <summary>
    /// One stability reading from <see cref="StabilityClueGate"/>: own and ambient values, whether each
    /// was available, and which one is effective.
    /// </summary>
    public readonly struct StabilityGateReading
    {
        public bool HasOwn { get; init; }
        public double Own { get; init; }
        public bool HasAmbient { get; init; }
        public double Ambient { get; init; }
        public bool UseAmbient { get; init; }
        /// <summary>
        /// Equals Ambient when UseAmbient is set, otherwise Own; Own is 0 when HasOwn is false.
        /// </summary>
        public double Effective { get; init; }

        public string Source => UseAmbient ? "ambient" : "own";

        public string Describe()
        {
            // Missing values print as n/a instead of the 0 placeholder that would look like a real
            // reading.
            return $"src={Source} eff={Effective:F3} (own={(HasOwn ? Own.ToString("F3") : "n/a")}, amb={(HasAmbient ? Ambient.ToString("F3") : "n/a")})";
        }
    }
}
