using rhyme;
using UnityEngine;

namespace eel
{
	// Token: 0x0200007A RID: 122
	[AddComponentMenu("EeL/EeL_btl_crumble01_km05_a03")]
	public class EeL_btl_crumble01_km05_a03 : rymFXScript
	{
		// Token: 0x06000247 RID: 583 RVA: 0x00008B80 File Offset: 0x00006D80
		protected override void IS()
		{
			// The packed effect data string builds the effect's parts.
			base._init(EeL_btl_crumble01_km05_a03.B);
		}

		// Token: 0x06000248 RID: 584 RVA: 0x00008B9A File Offset: 0x00006D9A
		protected override rymFXObject O(int i, object[] o)
		{
			// Part index 0 is the only part this effect creates; any other index yields null.
			if (i == 0)
			{
				return new EeL_btl_crumble01_km05_a03p0();
			}
			return null;
		}

		// Token: 0x06000249 RID: 585 RVA: 0x00008BA8 File Offset: 0x00006DA8
		public override uint GetStamp()
		{
			// Stamp returned as a fixed identifier for this effect build.
			return 2014071712U;
		}

		// Token: 0x0600024A RID: 586 RVA: 0x00008BAF File Offset: 0x00006DAF
		public override string GetName()
		{
			return "EeL_btl_crumble01_km05_a03";
		}

		// Token: 0x04000267 RID: 615
		private static string B = "AQMxAAIxAAdlZl9zbW9rZV9hAB4AAAAeAAAAHgAAAAIAAAAAAIBAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAQAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAIDAmpmZPwAAQEBmKwAAAAAAANsPyb8AAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAuAQCoLwAAAAAAABZOAAAWTgAAsE8AADB1AAA=";
	}
}
