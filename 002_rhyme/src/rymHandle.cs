namespace rhyme {
	// Named by a using alias only; nothing of it is used.
	public class rymHandle {
	}
}
