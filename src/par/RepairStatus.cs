namespace NntpApp.par
{
	/// <summary>
	/// Outcome of a scan or repair. RepairPossible and RepairNotPossible are the names
	/// ArticleRepair uses: nothing left to do, or more data must be searched for.
	/// </summary>
	public enum RepairStatus
	{
		Invalid = 0,
		NeedMoreInfo,
		NeedMorePars,
		CanRepair,
		CanRename,
		CanRejoin,
		NoRepairNeeded,
		Repaired,
		RepairPossible = NoRepairNeeded,
		RepairNotPossible = NeedMorePars
	}
}
