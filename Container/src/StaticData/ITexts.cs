namespace Container.StaticData
{
    /// <summary>
    /// The strings the views show.
    /// </summary>
    public interface ITexts
    {
        string AddBackupDestinationCaption { get; }

        string AccessibilityTestInProgress { get; }

        string AccessibilityTestSuccess { get; }

        string AccessibilityTestFailure { get; }
    }
}
