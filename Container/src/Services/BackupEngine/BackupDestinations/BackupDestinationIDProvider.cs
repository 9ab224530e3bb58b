/*
 * Hands out the next destination ID as one more than the largest ID in the collection. With IDs 0,
 * 3 and 1 it returns 4; with an empty collection it returns 0, and gaps are never reused.
 */
using Utils;

namespace Container.Services.BackupEngine.BackupDestinations
{
    public class BackupDestinationIDProvider
    {
        public BackupDestinationIDProvider(System.Collections.Generic.ICollection<IBackupDestination> dests)
        {
            // The collection is held by reference, so each call sees destinations added after
            // construction.
            this.dests = dests;
        }

        public int GetNewBackupDestinationID()
        {
            int newBackupDestinationID = -1;
            if (dests.Count > 0)
            {
                foreach (var dest in dests)
                {
                    if (dest.ID > newBackupDestinationID)
                    {
                        newBackupDestinationID = dest.ID;
                    }
                }
            }
            newBackupDestinationID++;
            return newBackupDestinationID;
        }

        private System.Collections.Generic.ICollection<IBackupDestination> dests = null;
    } // class
} // namespace
