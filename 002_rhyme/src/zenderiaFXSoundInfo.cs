namespace rhyme {
	/// <summary>
	/// One sound of an effect: its cue, volume and the frame its trigger node starts.
	/// </summary>
	public class zenderiaFXSoundInfo {
		public string name;
		public float volume;
		public float frame;
	}
}
