namespace RenteVo.Totem
{
    /// <summary>
    /// Outcome of a gem-uniqueness check. Either Success() or
    /// Failure(message). Callers should check IsValid before consuming
    /// gem inputs or blocking commits.
    /// </summary>
    public readonly struct GemUniquenessResult
    {
        /// <summary>
        /// Success and Failure are the only constructors, so Error is null exactly when IsValid is
        /// true. A default instance also reads as invalid with a null Error.
        /// </summary>
        public bool IsValid { get; }
        public string? Error { get; }

        private GemUniquenessResult(bool isValid, string? error)
        {
            IsValid = isValid;
            Error = error;
        }

        internal static GemUniquenessResult Success() => new GemUniquenessResult(true, null);
        internal static GemUniquenessResult Failure(string error) => new GemUniquenessResult(false, error);
    }
}
