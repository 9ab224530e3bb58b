/*
 * Holds the IStaticData given at construction and returns that same object from GetStaticData;
 * ProgramRunner builds it with the program's static data.
 */
namespace Container.Models
{
    using Container.Models.Interfaces;
    using Container.StaticData;

    public class AddBackupDestinationModel : IAddBackupDestinationModel
    {
        private IStaticData staticData = null;

        public AddBackupDestinationModel(IStaticData staticData)
        {
            this.staticData = staticData;
        }

        public IStaticData GetStaticData()
        {
            return this.staticData;
        }
    }
}
