namespace RenteVo.Systems
{
    /// <summary>
    /// Pure schedule gate for the post-sunset Green Flash event. The flash
    /// fires when the sun disc's Y descends through the full-darkness
    /// threshold (-sunDiscRadiusY). No game state dependency.
    /// </summary>
    public static class GreenFlashSchedule
    {
        /// <summary>
        /// True when the sun disc was above <paramref name="fullDarkThreshold"/>
        /// at the prior sample (<paramref name="prevSunY"/>) and is now at or
        /// below it (<paramref name="nowSunY"/>) -- the dusk-to-darkness
        /// crossing. A NaN prior sample never counts as a crossing.
        /// </summary>
        /// <param name="prevSunY">Sun disc Y at the prior sample.</param>
        /// <param name="nowSunY">Sun disc Y at this sample.</param>
        /// <param name="fullDarkThreshold">
        /// Full-darkness threshold = -SunDiscRadiusY, passed in by the caller.
        /// </param>
        /// <returns>
        /// True when the crossing from prev &gt; threshold to now &lt;=
        /// threshold was detected; false otherwise.
        /// </returns>
        public static bool CrossedSunsetDownward(float prevSunY, float nowSunY, float fullDarkThreshold)
        {
            // A NaN on either side makes both comparisons false, so after a reset the first sample
            // can never fire.
            return prevSunY > fullDarkThreshold && nowSunY <= fullDarkThreshold;
        }

        /// <summary>
        /// Post-sunset dark window: now is in full darkness
        /// (<paramref name="nowSunY"/> &lt;= <paramref name="fullDarkThreshold"/>)
        /// and the sun a short time ahead (<paramref name="sunYAhead"/>) is
        /// still lower than now, i.e. the sun is still descending. Used when
        /// the downward crossing itself may have been skipped. Day-level dedup
        /// belongs to the caller.
        /// </summary>
        public static bool InPostSunsetDark(float nowSunY, float sunYAhead, float fullDarkThreshold)
        {
            // sunYAhead < nowSunY requires strict descent. A sun that is flat or rising, as before
            // dawn, does not qualify.
            return nowSunY <= fullDarkThreshold && sunYAhead < nowSunY;
        }
    }
}
