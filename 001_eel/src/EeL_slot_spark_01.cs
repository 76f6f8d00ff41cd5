/*
 * Registers a spark effect with the rhyme framework. IS hands the encoded MTD string to _init, and
 * O builds the particle object for indexes 0 to 3 as one of four layer classes, returning null for
 * any other index. GetStamp and GetName return fixed identifying values.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	/// <summary>
	/// 火花見た目
	/// </summary>
	[AddComponentMenu("EeL/EeL_slot_spark_01")]
	public class EeL_slot_spark_01 : rymFXScript
	{
		//====================================================================================
		// override
		//====================================================================================

		//コンストラクタ静的関数の初期化
		protected override void IS()
		{
			_init(MTD);
		}

		protected override rymFXObject O(int i, object[] o)
		{
			// The index picks which particle layer class is created; o is not read.
			switch (i)
			{
				case 0: return new EeL_slot_spark_01p0();
				case 1: return new EeL_slot_spark_01p1();
				case 2: return new EeL_slot_spark_01p2();
				case 3: return new EeL_slot_spark_01p3();

			}
			return null;
		}

		const string MTD = "BAMAAwADNgADMgACMQACMwACNV8yAAI1AAdlZl9zbW9rZV9hAAdlZl9saW5lX2MAB2VmX2ZsYXNoX2JfcmVkAAdlZl9saW5lX2QAHgAAAAAAAAAeAAAAAgAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAPxAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAABIwwAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAACwqio/AAAAAAAAAAD4KgEAXCsAAAAASMIAAMjBAAAAAOAuAwCoLwEAAAAAAKgvAgAAAAAAqC8DAAAAAAAWTgAAFk4AALBPAAAwdQAA";
		public override uint GetStamp()
		{
			return 2014071712;
		}
		public override string GetName()
		{
			return "EeL_slot_spark_01";
		}
	}
}
