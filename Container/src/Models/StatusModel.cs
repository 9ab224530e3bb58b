/*
 * Last and next backup times, DefaultDateTime.Value until set; MainForm redraws them every second.
 */
using System;

namespace Container.Models
{
    using Container.StatusControl;

    public class StatusModel
    {
        public DateTime LastBackupAt { get; set; } = DefaultDateTime.Value;

        public DateTime NextBackupAt { get; set; } = DefaultDateTime.Value;
    }
}
