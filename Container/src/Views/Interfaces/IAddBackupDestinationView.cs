/*
 * A destination-type picker: Initialize it with static data and a parent window, then ShowView,
 * which raises BackupDestinationTypeSelected with the chosen type.
 */
using System;

namespace Container.Views.Interfaces
{
    using Container.Services.BackupEngine.BackupDestinations;
    using Container.StaticData;

    public interface IAddBackupDestinationView
    {
        void Initialize(IStaticData staticData, object parentView);

        event Action<BackupDestinationType> BackupDestinationTypeSelected;

        void ShowView(bool bringToFront);
    }
}
