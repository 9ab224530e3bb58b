/*
 * What an accessibility test dialog shows: in progress, success or failure, using the ITexts
 * strings, and how it is hidden.
 */
namespace Container.Views.Interfaces
{
    using Container.StaticData;

    public interface IAccessibilityTesterView
    {
        void Initialize(object parentView, ITexts texts);

        void ShowTestInProgress();

        void ShowTestSuccess();

        void ShowTestFailure();

        void HideView();
    }
}
