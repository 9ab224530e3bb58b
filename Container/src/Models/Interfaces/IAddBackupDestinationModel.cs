/*
 * Supplies the program's IStaticData to the add-destination flow.
 */
namespace Container.Models.Interfaces
{
    using Container.StaticData;

    public interface IAddBackupDestinationModel
    {
        IStaticData GetStaticData();
    }
}
