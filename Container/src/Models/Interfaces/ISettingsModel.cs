/*
 * An empty interface; IBackupEngine.SetSettingsModel takes it.
 */
namespace Container.Models.Interfaces
{
    public interface ISettingsModel
    {
    }
}
