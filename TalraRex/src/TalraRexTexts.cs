/*
 * Holds the fixed English strings for the add-destination dialog and its accessibility test. There
 * is one caption, plus the in-progress, success and failure messages, and each getter returns a
 * constant.
 */
namespace TalraRex
{
    using Container.StaticData;

    public class TalraRexTexts : ITexts
    {
        public string AddBackupDestinationCaption
        {
            get { return "Add backup destination"; }
        }

        public string AccessibilityTestInProgress
        {
            get { return "Testing access to the backup destination..."; }
        }

        public string AccessibilityTestSuccess
        {
            get { return "The backup destination is accessible."; }
        }

        public string AccessibilityTestFailure
        {
            get { return "The backup destination is not accessible. Please check its settings."; }
        }
    }
}
