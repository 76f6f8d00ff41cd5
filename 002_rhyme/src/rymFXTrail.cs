namespace rhyme {
	/// <summary>
	/// Built-in trail (description record 12300), in its plainest form: rymFXParticle2Base's
	/// default one-quad layer on its node (or at its parent particle, as a child object).
	/// </summary>
	public class rymFXTrail : rymFXParticle2Base {
		public rymFXTrail(uint index) : base(index) {
		}
	}
}
