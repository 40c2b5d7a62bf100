/*
 * Holds the latest status from a Par2, Par1 or article repair object. Each constructor subscribes
 * to that object's StatusChanged event, and the handler copies all four reported values at once.
 * Until the first event arrives, the fields keep their defaults.
 */
using System.Collections.Generic;
using NntpApp.par;

namespace NntpApp.nntp.autodl {

    public class ParRepairStatus {
        public RepairStatus Status;
        public long NeededRepairBytes;
        public List<FileDescription> FileDescriptions;
        public long FoundRecoveryBytes;
        public ParRepairStatus(Par2Repair repair) {
            repair.StatusChanged += new Par2Repair.StatusChangedDlg(StatusChanged);
        }

        public ParRepairStatus(Par1Repair repair) {
            repair.StatusChanged += new Par1Repair.StatusChangedDlg(StatusChanged);
        }

        public ParRepairStatus(ArticleRepair repair) {
            repair.StatusChanged += new ArticleRepair.StatusChangedDlg(StatusChanged);
        }

        private void StatusChanged(RepairStatus status, long neededRepairBytes, List<FileDescription> fileDescriptions, long foundRecoveryBytes) {
            this.Status = status;
            this.NeededRepairBytes = neededRepairBytes;
            this.FileDescriptions = fileDescriptions;
            this.FoundRecoveryBytes = foundRecoveryBytes;
        }

        /// <summary>
        /// Reports whether the repair can fix, rename or rejoin the data; FileDownloader treats
        /// this, or NoRepairNeeded, as the point where downloading stops.
        /// </summary>
        public bool CanFix() {
            return this.Status == RepairStatus.CanRepair || this.Status == RepairStatus.CanRename || this.Status == RepairStatus.CanRejoin;
        }
    }


}
