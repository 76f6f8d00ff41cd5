/*
 * Registers an effect script. IS hands the embedded data string B to _init. O acts as a factory
 * that returns a new EeL_slot_spark_02p0 for index 0 and null for any other index.
 */
using UnityEngine;

namespace eel
{
	[AddComponentMenu("EeL/EeL_slot_spark_02")]
	public class EeL_slot_spark_02 : rhyme.rymFXScript
	{
		
		
		
	
		static string		B	="AQMAAjEAB2VmX3Ntb2tlX2EALQAAAAAAAAAtAAAAAgAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAPxAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAABIwwAAAADgLgEAqC8AAAAAAAAWTgAAFk4AALBPAAAwdQAA";
		
		
		
		
		
		protected override void	IS ()
		{
			_init( B );
		}
		
		
		protected override rhyme.rymFXObject	O( int i, object[] o )
		{
			switch( i ) {
				case 0:	return new EeL_slot_spark_02p0 ();
				
			}
			return null;
		}
		
		public override uint		GetStamp ()
		{
			return	2014071712;
		}
		
		public override string		GetName ()
		{
			return "EeL_slot_spark_02";
		}
		
	}
}
