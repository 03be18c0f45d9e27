namespace RenteVo.Systems
{
    /// <summary>One stage of a scroll clue: the picture it shows (may be empty) and its text.</summary>
    public sealed class ClueStageContent
    {
        public string ImagePath { get; }
        public string Text { get; }

        public ClueStageContent(string imagePath, string text)
        {
            ImagePath = imagePath;
            Text = text;
        }
    }
}
