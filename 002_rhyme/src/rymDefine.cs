/// <summary>
/// In the global namespace: a file-scope using alias (rymDefine.ScriptFloatParameter) cannot see
/// `using rhyme;`.
/// </summary>
public static class rymDefine {
	public const float PI = 3.14159265f;
	public const float HALF_PI = PI * 0.5f;

	// Named by a using alias only.
	public class ScriptFloatParameter {
	}
}
