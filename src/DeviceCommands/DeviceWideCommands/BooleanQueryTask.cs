namespace DeviceCommands.DeviceWideCommands {
	using Tasks;

	internal class BooleanQueryTask : MC {

		private static readonly TMK registry = new KNK();

		public BooleanQueryTask(string serial, BKK callback, object state)
			: base(null, GD.I(6315), serial, callback, state) {
			bool registered = BooleanQueryTask.registry.BB(this);
		}

		protected override void EB(KMK result) {
			base.EB(result);

			// UF is true only when result.I exactly equals GD.I(6310), case-sensitive.
			base.UF = result.I == GD.I(6310);
			base.UE(base.UF);
		}
	}
}
