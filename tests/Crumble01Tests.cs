/*
 * Lists the crumble01 effects and passes each name to the shared Plays.ToItsEnd helper. Only the
 * names listed here are run. As a member of the Host collection, this class never runs alongside
 * the other battle tests that use Host.
 */
using Xunit;

namespace Tests
{
	/// <summary>
	/// The crumble01 effects (EeL_btl_crumble01_*).
	/// </summary>
	[Collection("Host")]
	public class Crumble01Tests
	{
		/// <summary>
		/// xunit reports each InlineData as its own case, so one effect failing does not hide the
		/// results of the others.
		/// </summary>
		[Theory]
		[InlineData("EeL_btl_crumble01_km01_a02")]
		[InlineData("EeL_btl_crumble01_km01_a03")]
		[InlineData("EeL_btl_crumble01_km01_a05")]
		[InlineData("EeL_btl_crumble01_km02_a02")]
		[InlineData("EeL_btl_crumble01_km02_a03")]
		[InlineData("EeL_btl_crumble01_km02_a04")]
		[InlineData("EeL_btl_crumble01_km02_a05")]
		[InlineData("EeL_btl_crumble01_km02_a06")]
		[InlineData("EeL_btl_crumble01_km03_a02")]
		[InlineData("EeL_btl_crumble01_km03_a03")]
		[InlineData("EeL_btl_crumble01_km03_a04")]
		[InlineData("EeL_btl_crumble01_km03_a05")]
		[InlineData("EeL_btl_crumble01_km03_a06")]
		[InlineData("EeL_btl_crumble01_km04_a02")]
		[InlineData("EeL_btl_crumble01_km04_a03")]
		[InlineData("EeL_btl_crumble01_km04_a04")]
		[InlineData("EeL_btl_crumble01_km04_a05")]
		[InlineData("EeL_btl_crumble01_km05_a02")]
		[InlineData("EeL_btl_crumble01_km05_a03")]
		[InlineData("EeL_btl_crumble01_km05_a04")]
		[InlineData("EeL_btl_crumble01_km05_a05")]
		[InlineData("EeL_btl_crumble01_km06_a02")]
		[InlineData("EeL_btl_crumble01_km06_a03")]
		[InlineData("EeL_btl_crumble01_km06_a04")]
		[InlineData("EeL_btl_crumble01_km06_a05")]
		[InlineData("EeL_btl_crumble01_km06_a06")]
		[InlineData("EeL_btl_crumble01_km07_a02")]
		[InlineData("EeL_btl_crumble01_km07_a04")]
		[InlineData("EeL_btl_crumble01_km07_a06")]
		public void PlaysToItsEnd(string name)
		{
			Plays.ToItsEnd(name);
		}
	}
}
