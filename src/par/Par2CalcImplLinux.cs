namespace NntpApp.par {
	/// <summary>
	/// Linux implementation: there is no native library on Linux, so the managed row operations
	/// are used.
	/// </summary>
	public class Par2CalcImplLinux : Par2CalcImplDotNet {

		public Par2CalcImplLinux() {
		}

		public override string Name {
			get {
				return "Linux";
			}
		}
	}
}
