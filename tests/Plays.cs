using Xunit;

namespace Tests
{
	static class Plays
	{
		/// <summary>
		/// Plays the effect as the Player does: no error, it ends on its end frame (a loop after one loop and LoopEnd),
		/// and it draws quads while a plug is enabled.
		/// </summary>
		public static void ToItsEnd(string name)
		{
			var r = Player.EffectPlayer.Play(name);
			Assert.Null(r.error);
			Assert.True(r.ended, name + " did not end");
			Assert.Equal(r.endFrame, r.lastFrame);
			Assert.True(r.quadsWhileEnabled > 0, name + " drew no quad while a plug was enabled");
		}
	}
}
