/*
 * Read access to the settings; the destination list can still be changed through the reference it
 * returns.
 */
using System;
using System.Collections.Generic;

namespace Container.Services.Config
{
    using Container.Services.BackupEngine.BackupDestinations;

    public interface IConfigProps
    {
        List<IBackupDestination> BackupDestinations { get; }

        TimeSpan? BackupPeriod { get; }
    }
}
