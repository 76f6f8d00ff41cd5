/*
 * Registers a tornado shot effect. IS hands an encoded data string to _init, and O builds the
 * layer object for indices 0, 1 and 2, returning null for any other index. Layer 0 spawns
 * particles around the emitter with random lives of 20 ± 10 frames, pushes each outward while it
 * spins, shrinks and regrows, then fades it out. Layer 1 spawns one quad every 8 frames that uses
 * the camera's axes, lives 12 frames and brightens from black before darkening again. Both layers
 * share the same slot search, late-spawn handling and vertex-writing steps.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	//===================================================================
	[AddComponentMenu("EeL/EeL_btl_shot_tornado_01")]
	public class
		EeL_btl_shot_tornado_01
	:	rymFXScript
	{
		//-------------------------------------------------------------
		// コンストラクタ。
		public
		EeL_btl_shot_tornado_01()
		{
		}
		
		//-------------------------------------------------------------
		static private string B = "AwMxAAMyAAMzAAIzAAIzAAIzAAdlZl93aW5kX2IAB2VmX2ZsYXJlX2IAB2VmX3NvbmljX2EAHgAAAAAAAAAeAAAAAgAAAAAAAAAAAAAAAAAAAAAAgD8LAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAAAADgLgIAqC8AAAAAAACoLwEAAAAAABZOAAAQJwAAn6qqPrCqKj8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAAAA4C4BAKgvAgAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAAyDIBACwzAAAAAAAAAQAAABZOAAAWTgAAsE8BAAAAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MjkAADB1AAA=";
		/** 初期化処理。 */
		protected override void IS()
		{
			// Hands the effect's encoded data string B to the base class's _init.
			this._init( B );
		}

		//-------------------------------------------------------------
		/** レイヤ生成。 */
		protected override
		rymFXObject
		O( int i, object[] o )
		{
			// The index matches the number that EeL_btl_shot_tornado_01p0 and p1 pass to their
			// rymFXParticle2Base constructors.
			switch(i){
			case 0:
				return new EeL_btl_shot_tornado_01p0();
			case 1:
				return new EeL_btl_shot_tornado_01p1();
			case 2:
				return new EeL_btl_shot_tornado_01p2();
			}

			return null;
		}
		
		//-------------------------------------------------------------
		// バージョンスタンプ。
		/** バージョンスタンプ */
		public override uint GetStamp(){ return 2014071712; }
		
		//-------------------------------------------------------------
		/** FxD名 */
		public override string GetName(){ return "EeL_btl_shot_tornado_01"; }
	}
}

namespace eel
{

	//===================================================================
	/**
	 * ショットトルネードのレイヤ0。
	 * 
	 * このファイルで定義しているクラスは全部ショットトルネード専用だが、
	 * 名前の被りを防ぐためにEeL_shot_をわざわざ付けている。
	 * 
	 * @attention <b>必ずrymFXParticle2Baseを継承する事</b>。
	 */
	internal class
	EeL_btl_shot_tornado_01p0 : rymFXParticle2Base
	{
		//-------------------------------------------------------------
		// メンバ変数。
		private Block[] m_blocks = new Block[ (16) / 16 ];

		//==============================================================
		/**
		 * コンストラクタ。
		 */
		public
		EeL_btl_shot_tornado_01p0() : base( 0 )
		{
		}

		//==============================================================
		/**
		 * 初期化関数。
		 * 
		 * 初期化が完了すると、
		 * m_max_ptcl_num, m_verts, m_uvs, m_colors が正しい値になっている事が保証される。
		 */
		public override void Init()
		{
			//-------------------------------------------------------------
			this.m_max_ptcl_num = (0x00000005U);

			//-------------------------------------------------------------
			// この初期化で、verts, uvs, colors に値が入る。
			this.InitMesh( 16, new Color(1,1,1,1) * this.m_plug.real_color, new Vector2[ 4 ] );

			//-------------------------------------------------------------
			// ブロック初期化。
			for(int i = 0;i < (16) / 16;i++){
				this.m_blocks[i] = new Block(i * 16);
			}
		}

		//==============================================================
		/**
		 * 更新関数。
		 * 
		 * @param camera         : 描画に使われるカメラ。
		 * @param elapsed_frame  : 前回から進めるフレーム数。
		 */
		public override void Update( Camera camera, float elapsed_frame )
		{
			// Runs spawning and aging against the effect's frame counter, then copies vertices and
			// UVs into the mesh.
			float cur_frame = this.m_fx.GetCurFrame();
			this.update_( elapsed_frame, cur_frame, true );

			//-------------------------------------------------------------
			// メッシュ更新。
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}
		
		//==============================================================
		/**
		 * 入口。
		 */
		private void
		update_
		( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			var delta_frame = cur_frame - this.m_plug.start;
			var is_enable = this.m_plug.IsEnable( cur_frame );

			//-------------------------------------------------------------
			// パーティクル生成。
			//
			bool b_emit = (is_enable) && (this.CanEmit());

			if(b_emit){
				// Each spawn adds 2 frames to the countdown, so a negative m_emit_frame gives the
				// lateness f of the pending spawn.
				this.m_emit_frame -= elapsed_frame;
				if(this.m_emit_frame <= 0.0f){
					var pos = this.m_plug.transform.position;
					var qua = this.m_plug.transform.rotation;

					var rot = new rymMatrix3x3();
					rot.FromQuaternion( ref qua );

					while(this.m_emit_frame <= 0.0f){
						float t = delta_frame;
						float rate = t / (m_plug.frame_num);

						var f = -this.m_emit_frame;
						// Each spawn draws its own life of 20 ± 10 frames. A spawn later than that
						// life is skipped without a slot. Example: f = 25 with a life of 18 is
						// skipped; with a life of 28, the particle starts 25 frames old.
						var each_frame = (20.0f+this.m_rand.GetFloatSymmetry(10.0f));
						if(f > (each_frame)){
							this.m_emit_frame += 2.0f;
							continue;
						}
						
						Ptcl p = null;
						{
							// Searches up to 16 slots from the saved cursor, leaving p null if all
							// are in use. The inner index resets to 0 after each block, so the
							// saved slot cursor ends at 0.
							int i = this.m_find_x;
							int bi = this.m_find_y;
							int rest = 16;
							while(rest > 0){
								var b = m_blocks[bi];
								for(;i < 16;i++){
									// 未使用？
									if(b.ptcls[i].frame == rymFXObject.UNUSE_FRAME){
										p = b.ptcls[i];
										b.use_count++;
										m_active_num++;

										rest = 0;
										break;
									}
									rest--;
								}
								i = 0;

								if(++bi >= ((16) / 16)){
									bi = 0;
								}
							}
							m_find_x = i;
							m_find_y = bi;
						}
						// -------------------------------------------------------------
						// 見つかった？
						if(p == null){
							// 見つからなかった。
						} else{
							// 見つけた。
							
							p.life = each_frame;
							// The negative frame makes the first update age the particle by its
							// lateness. life, set just above, is the drawn each_frame.
							p.frame = -f;

							// 初期値作成
							p.init_pos = pos;
							// The emitter's position and rotation are frozen into the particle, so
							// later emitter motion does not drag it along.
							p.init_rot = rot;

							{
								// 球面から適当に座標をサンプリング。
								var x = this.m_rand.GetFloat( 2.0f * Mathf.PI );
								var y = this.m_rand.GetFloat();
								float sx, cx, sy, cy;
								rymSinCos.Get( x, out sx, out cx );
								// Taking the square root of a uniform value spreads the points
								// evenly over a disk of radius 0.2 in x and y, instead of crowding
								// the center.
								y = rymUtil.FastSqrt(y);
								p.pos.x = (0.200000002980232f) * y * sx;
								p.pos.y = (0.200000002980232f) * y * cx;
								// The radius, 0..1, becomes an angle 0..π/2, so cy falls from 1 at
								// the center to 0 at the rim.
								y *= (0.5f * Mathf.PI);
								rymSinCos.Get( y, out sy, out cy );
								// z gets a random sign and a size of 1 - y², scaled by 0.2 and
								// sqrt(cy), so its spread shrinks from ±0.2 at the center to 0 at
								// the rim. Example: radius 0 and y = 0.5 give z = 0.2 * 0.75 =
								// 0.15.
								y = this.m_rand.GetFloatSymmetry();
								if(y >= 0.0f){
									y = 1.0f - y*y;
								} else {
									y = -1.0f + y*y;
								}
								p.pos.z = (0.200000002980232f) * y * rymUtil.FastSqrt( cy );
							
							}
							// Three random angles of up to ±2π build the particle's base
							// orientation, which is combined with its spin later.
							float angle_x = this.m_rand.GetFloatSymmetry(2.0f * Mathf.PI);
							float angle_y = this.m_rand.GetFloatSymmetry(2.0f * Mathf.PI);
							float angle_z = this.m_rand.GetFloatSymmetry(2.0f * Mathf.PI);
							rymUtil.QuaternionZXY( out p.rot, angle_z, angle_x, angle_y );

							// The particle moves along the unit direction of its spawn offset, so
							// the cloud expands away from the spawn point.
							p.speed = p.pos;
							p.speed.Normalize();
						
							float scale_x, scale_y;
							// One random offset is shared by both axes, so each quad stays square
							// at a size of 0.3 to 0.5.
							var rnd_base = this.m_rand.GetFloatSymmetry( 0.100000001490116f );
							{ 
								scale_x = (0.400000005960464f) + rnd_base;
								scale_y = (0.400000005960464f) + rnd_base;
							}
							p.scale_x = (scale_x);
							p.scale_y = (scale_y);

							//
							p.unique = this.m_rand.GetUIntMax();
							// パラメータ
							p.w0 = this.m_rand.GetFloatSymmetry(0.009999999776483f);
							// Paired with w0 set just above, these are start and end values that
							// update_ptcl_ blends over the particle's life. w0/w1 are speed (±0.01
							// to 0), and w2/w3 are spin angle (0 to about 2π ± 0.87). w4/w5, w6/w7
							// and w8/w9 are the red, green and blue multipliers.
							p.w1 = (0.0f);
							p.w2 = (0.0f);
							p.w3 = (2.0f * Mathf.PI)+this.m_rand.GetFloatSymmetry(0.872665f);
							// Red and green start at 75% to 100% of 0.753, blue starts at 1, and
							// all three end at 0.
							p.w4 = ((0.753424644470215f))*(1.0f-this.m_rand.GetFloat(0.25f));
							p.w5 = ((0.0f));
							p.w6 = ((0.753424644470215f))*(1.0f-this.m_rand.GetFloat(0.25f));
							p.w7 = ((0.0f));
							p.w8 = ((1.0f));
							p.w9 = ((0.0f));
						}
						// The 2-frame interval is charged on every pass, including skipped spawns
						// and spawns that found no slot.
						this.m_emit_frame += 2.0f;
					}
				}
			}

			this.update_ptcl_( elapsed_frame );
		}

		//==============================================================
		private void
		update_ptcl_
		( float elapsed_frame )
		{
			// 計算用定数類
			// -------------------------------------------------------------
			Vector3 center, scale, scl, vec_x, vec_y;
			Quaternion cam_rot;
			rymMatrix3x3 mtx;
			// Unlike layer 1, each quad's axes here come from the particle's own rotation instead
			// of the camera's.
			bool is_scl = this.GetTRS( out center, out cam_rot, out scl, out mtx, out vec_x, out vec_y, out scale );
			
			// 描画定数類
			// -------------------------------------------------------------
			bool is_frame = (elapsed_frame > 0.0f);
			
			Vector2 min_uv = new Vector2(0.0f, 0.0f);
			Vector2 max_uv = new Vector2(1.0f, 1.0f);
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			
			Color color = m_plug.real_color;
			Color col = new Color();
			this.m_update_color = true;
			
			// ここから描画処理
			// -------------------------------------------------------------
			Quaternion rot = new Quaternion();

			// スケール値。
			Vector3 _scale = new Vector3(1,1,1);

			// 描画定数類
			var uvs = this.m_uvs;
			var cols = this.m_colors;

			foreach(var p in this.m_blocks){
				if(p == null){
					break;
				}
				if(p.use_count <= 0){
					continue;
				}
	
				int use_cnt = p.use_count;
				for(int i = (16) - 1;i >= 0;i--){
					var ptcl = p.ptcls[i];
					
					// 未使用？
					if(ptcl.frame == rymFXObject.UNUSE_FRAME){
						continue;
					}
					
					int idx = p.idx_top + (i << 2);
					
					var frame = ptcl.frame;
					// VectorもしくはRotateで座標移動をしています。
					float rate, elapse;
					if(is_frame){
						if(frame >= 0.0f){
							elapse = elapsed_frame;
							ptcl.frame += elapse;
						} else {
							// A late spawn jumps to its lateness, and elapse carries that jump
							// into the motion step. For example, a particle created 4 frames late
							// has already moved 4 frames' worth on its first draw.
							elapse = -(frame);
							ptcl.frame = elapse;
						}
						// Each particle retires at its own drawn life.
						if(ptcl.frame > (ptcl.life)){
							this.ClearVtx(idx);
							ptcl.frame = rymFXObject.UNUSE_FRAME;
							p.use_count--;
							this.m_active_num--;

							--use_cnt; if(use_cnt == 0){
								break;
							}
							continue;
						}
						var at = ptcl.frame;
						// rate runs from 0 to 1 across this particle's life, so short-lived
						// particles pass through every stage faster.
						rate = at / ptcl.life;
						{
							float speed;
							var rate_loc = rate;
							rate_loc *= rate_loc;
							// Speed eases from w0 to w1 by rate squared, so it stays near w0
							// early. The distance moved is speed times the frames aged. Example:
							// w0 = 0.01 at rate 0.5 gives 0.0075.
							speed = ptcl.w0 + (ptcl.w1 - ptcl.w0) * rate_loc;

							elapse *= speed;
							ptcl.pos.x += ptcl.speed.x * elapse;
							ptcl.pos.y += ptcl.speed.y * elapse;
							ptcl.pos.z += ptcl.speed.z * elapse;
						}
					} else {
						var at = ptcl.frame;
						rate = at / ptcl.life;
					}
					Vector3 tmp_nor, tmp_tan;

					// -------------------------------------------------------------
					// rot
					{
						float angle_z;
						// The spin angle grows linearly from w2 to w3. Bit 18 of unique reverses
						// its direction, and the result is combined with the base rotation
						// ptcl.rot.
						angle_z = ptcl.w2 + (ptcl.w3 - ptcl.w2) * rate;
						if((ptcl.unique & (1 << (18))) == 0){
							rymUtil.QuaternionZXY( out rot, angle_z, 0, 0 );
						} else {
							rymUtil.QuaternionZXY( out rot, -angle_z, 0, 0 );
						}
						rymUtil.QuaternionMul( ref rot, ref ptcl.rot );
					}
					// -------------------------------------------------------------
					// scl
					float rate2 = rate;
					// Scale eases from 1 down to 0.5 over rate 0..0.2 using 2r - r², then grows
					// linearly to 1.5 at rate 1, and is multiplied by the particle's size.
					// Example: rate 0.1 gives r = 0.5, eased to 0.75, so scale is 0.625. Rate 0.6
					// gives 0.5, so scale is 1.0.
					if(rate2 < (0.200000002980232f)){
						rate2 *= 5.0f;
						rate2 = -rate2 * (rate2 - 2.0f);
						_scale.x = ((1.0f))+((0.5f) - ((1.0f)))*rate2;
						_scale.y = ((1.0f))+((0.5f) - ((1.0f)))*rate2;
					} else {
						rate2 = (rate2 - (0.200000002980232f)) * 1.25f;
						_scale.x = ((0.5f))+((1.0f))*rate2;
						_scale.y = ((0.5f))+((1.0f))*rate2;
					}
					_scale.x *= ptcl.scale_x;
					_scale.y *= ptcl.scale_y;
					// -------------------------------------------------------------
					// opa
					{
						float r,g,b;
						var rate_loc = rate;
						// Color moves from the start to the end values by rate squared, so most of
						// the darkening happens late in life.
						rate_loc *= rate_loc;
						r = ptcl.w4 + (ptcl.w5 - ptcl.w4) * rate_loc;
						g = ptcl.w6 + (ptcl.w7 - ptcl.w6) * rate_loc;
						b = ptcl.w8 + (ptcl.w9 - ptcl.w8) * rate_loc;
						col.r = color.r * r;
						col.g = color.g * g;
						col.b = color.b * b;
					}
					// -------------------------------------------------------------
					// alpha
					{
						float a;
						var rate_loc = rate;
						// Alpha stays full until rate 0.9, then drops linearly to 0 at end of
						// life. Example: rate 0.95 gives a = 0.5.
						if(rate_loc < (0.899999976158142f)){
							a = 1.0f;
						} else {
							rate_loc = (rate_loc - (0.899999976158142f)) * (1.0f / ((1.0f) - (0.899999976158142f)));
							a = 1.0f - rate_loc;
						}
						col.a = color.a * a;
					}
					// -------------------------------------------------------------
					// 座標を更新。
					const int MASK_INFO_U = (1 << (16));
					const int MASK_INFO_V = (1 << (17));
					//
					if((ptcl.unique & MASK_INFO_U) == (uint)(0)){
						uv0.x = max_uv.x;
						uv1.x = min_uv.x;
					} else {
						uv0.x = min_uv.x;
						uv1.x = max_uv.x;
					}
					if((ptcl.unique & MASK_INFO_V) == (uint)(0)){
						uv0.y = max_uv.y;
						uv1.y = min_uv.y;
					} else {
						uv0.y = min_uv.y;
						uv1.y = max_uv.y;
					}
					//
					Vector3 pos;
					if(is_scl){
						pos.x = ptcl.pos.x * scl.x;
						pos.y = ptcl.pos.y * scl.y;
						pos.z = ptcl.pos.z * scl.z;
					} else {
						pos = ptcl.pos;
					}

					// The offset is rotated by the spawn rotation, moved to the spawn position,
					// then made relative to center.
					ptcl.init_rot.GetRotate( out pos, ref pos );
					var vx = ptcl.init_pos.x;
					var vy = ptcl.init_pos.y;
					var vz = ptcl.init_pos.z;
					pos.x += vx;
					pos.y += vy;
					pos.z += vz;
					// The quad axes come from the per-particle rotation built above and are then
					// scaled by size and scl.
					this.Rot2Vec( out tmp_nor, out tmp_tan, ref rot );

					// ローカルィojク時の補正 
					pos.x -= center.x;
					pos.y -= center.y;
					pos.z -= center.z;
					
					// 最後にスケール加算。
					float scale_x = _scale.x * scl.x;
					float scale_y = _scale.y * scl.y;
					tmp_nor.x *= scale_x;
					tmp_nor.y *= scale_x;
					tmp_nor.z *= scale_x;
					tmp_tan.x *= scale_y;
					tmp_tan.y *= scale_y;
					tmp_tan.z *= scale_y;
					this.SetVtxPos( idx, ref pos, ref tmp_nor, ref tmp_tan );
					SetVtxUV( uvs, idx, ref uv0, ref uv1 );
					SetVtxColor( cols, idx, ref col );

					// Stops once every live particle in the block has been visited.
					if(--use_cnt == 0){
						break;
					}
				}
			}
		}
		
		//==============================================================
		/** パーティクルデータ。 */
		class Ptcl
		{
			public Vector3 pos;					// 相対位置。			
			public float life;				/**< ライフ。パーティクルの寿命。 */
			public Vector3 speed;			/**< speed */
			public Quaternion rot;			/**< rot */
			public float scale_x;			/**< scale_x */
			public float scale_y;			/**< scale_y */
			public uint unique;				/**< unique */
			public float frame = rymFXObject.UNUSE_FRAME;	/**< 現在の経過フレーム。使われていない場合は rymConst.UNUSE_FRAME */

			// 初期座標。
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			/// <summary>
			/// w0..w9 hold start and end pairs drawn at spawn: speed, spin angle, and the red,
			/// green and blue multipliers.
			/// </summary>
			public float w0;
			public float w1;
			public float w2;
			public float w3;
			public float w4;
			public float w5;
			public float w6;
			public float w7;
			public float w8;
			public float w9;
		}
		
		//==============================================================
		/** ブロック構造体。一つのブロックは16個の使用者が居る */
		class Block
		{
			/// <summary>
			/// use_count tracks the occupied slots in ptcls and changes together with m_active_num.
			/// </summary>
			public int use_count = 0;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[ 16 ];

			public Block( int idx )
			{
				this.idx_top = idx;
				for(int i = 0;i < 16;i++){
					this.ptcls[i] = new Ptcl();
				}
			}
		}
	}
}

namespace eel
{

	//===================================================================
	/**
	 * ショットトルネードのレイヤ1。
	 * 
	 * このファイルで定義しているクラスは全部ショットトルネード専用だが、
	 * 名前の被りを防ぐためにEeL_shot_をわざわざ付けている。
	 * 
	 * @attention <b>必ずrymFXParticle2Baseを継承する事</b>。
	 */
	internal class
	EeL_btl_shot_tornado_01p1 : rymFXParticle2Base
	{
		//-------------------------------------------------------------
		// メンバ変数。
		private Block[] m_blocks = new Block[ (16) / 16 ];

		//==============================================================
		/**
		 * コンストラクタ。
		 */
		public
		EeL_btl_shot_tornado_01p1() : base( 1 )
		{
		}

		//==============================================================
		/**
		 * 初期化関数。
		 * 
		 * 初期化が完了すると、
		 * m_max_ptcl_num, m_verts, m_uvs, m_colors が正しい値になっている事が保証される。
		 */
		public override void Init()
		{
			//-------------------------------------------------------------
			this.m_max_ptcl_num = (0x00000001U);

			//-------------------------------------------------------------
			// この初期化で、verts, uvs, colors に値が入る。
			this.InitMesh( 16, new Color(1,1,1,1) * this.m_plug.real_color, new Vector2[ 4 ] );

			//-------------------------------------------------------------
			// ブロック初期化。
			for(int i = 0;i < (16) / 16;i++){
				this.m_blocks[i] = new Block(i * 16);
			}
		}

		//==============================================================
		/**
		 * 更新関数。
		 * 
		 * @param camera         : 描画に使われるカメラ。
		 * @param elapsed_frame  : 前回から進めるフレーム数。
		 */
		public override void Update( Camera camera, float elapsed_frame )
		{
			float cur_frame = this.m_fx.GetCurFrame();
			this.update_( elapsed_frame, cur_frame, true );

			//-------------------------------------------------------------
			// メッシュ更新。
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}
		
		//==============================================================
		/**
		 * 入口。
		 */
		private void
		update_
		( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			var delta_frame = cur_frame - this.m_plug.start;
			var is_enable = this.m_plug.IsEnable( cur_frame );

			//-------------------------------------------------------------
			// パーティクル生成。
			//
			bool b_emit = (is_enable) && (this.CanEmit());

			if(b_emit){
				this.m_emit_frame -= elapsed_frame;
				if(this.m_emit_frame <= 0.0f){
					var pos = this.m_plug.transform.position;
					var qua = this.m_plug.transform.rotation;

					var rot = new rymMatrix3x3();
					rot.FromQuaternion( ref qua );

					while(this.m_emit_frame <= 0.0f){
						float t = delta_frame;
						float rate = t / (m_plug.frame_num);

						var f = -this.m_emit_frame;
						// Spawns every 8 frames with a fixed 12-frame life. Spawns more than 12
						// frames late are skipped, and every pass charges the 8-frame interval.
						if(f > ((12.0f))){
							this.m_emit_frame += 8.0f;
							continue;
						}
						
						Ptcl p = null;
						{
							int i = this.m_find_x;
							int bi = this.m_find_y;
							int rest = 16;
							while(rest > 0){
								var b = m_blocks[bi];
								for(;i < 16;i++){
									// 未使用？
									if(b.ptcls[i].frame == rymFXObject.UNUSE_FRAME){
										p = b.ptcls[i];
										b.use_count++;
										m_active_num++;

										rest = 0;
										break;
									}
									rest--;
								}
								i = 0;

								if(++bi >= ((16) / 16)){
									bi = 0;
								}
							}
							m_find_x = i;
							m_find_y = bi;
						}
						// -------------------------------------------------------------
						// 見つかった？
						if(p == null){
							// 見つからなかった。
						} else{
							// 見つけた。
							
							p.frame = -f;

							// 初期値作成
							p.init_pos = pos;
							p.init_rot = rot;

							p.pos.x = p.pos.y = p.pos.z = 0.0f;
							{
								// A shared random offset keeps each quad square at a size of 0.5
								// to 1.0.
								var rnd_base = this.m_rand.GetFloatSymmetry( 0.25f );
								float scale_x = (0.75f) + rnd_base;
								float scale_y = (0.75f) + rnd_base;
								p.scale_x = (scale_x);
								p.scale_y = (scale_y);
							}
							//
							p.unique = this.m_rand.GetUIntMax();
						}
						this.m_emit_frame += 8.0f;
					}
				}
			}

			this.update_ptcl_( elapsed_frame );
		}

		//==============================================================
		private void
		update_ptcl_
		( float elapsed_frame )
		{
			// 計算用定数類
			// -------------------------------------------------------------
			Vector3 center, scale, scl, vec_x, vec_y;
			Quaternion cam_rot;
			rymMatrix3x3 mtx;
			bool is_scl = this.GetTRS( out center, out cam_rot, out scl, out mtx, out vec_x, out vec_y, out scale );
			
			// 描画定数類
			// -------------------------------------------------------------
			bool is_frame = (elapsed_frame > 0.0f);
			
			Vector2 min_uv = new Vector2(0.0f, 0.0f);
			Vector2 max_uv = new Vector2(1.0f, 1.0f);
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			
			Color color = m_plug.real_color;
			Color col = new Color();
			this.m_update_color = true;
			col.a = color.a;
			
			// ここから描画処理
			// -------------------------------------------------------------
			Quaternion qc = _cam_rot * new Quaternion( 0,0,0,1 );
			Vector3 base_nor, base_tan;
			// Every quad in this layer uses the axes from the camera rotation, computed once per
			// call.
			this.Rot2Vec( out base_nor, out base_tan, ref qc );
			
			// スケール値。
			Vector3 _scale = new Vector3(1,1,1);

			// 描画定数類
			var uvs = this.m_uvs;
			var cols = this.m_colors;

			foreach(var p in this.m_blocks){
				if(p == null){
					break;
				}
				if(p.use_count <= 0){
					continue;
				}
	
				int use_cnt = p.use_count;
				for(int i = (16) - 1;i >= 0;i--){
					var ptcl = p.ptcls[i];
					
					// 未使用？
					if(ptcl.frame == rymFXObject.UNUSE_FRAME){
						continue;
					}
					
					int idx = p.idx_top + (i << 2);
					
					var frame = ptcl.frame;
					float rate;
					if(is_frame){
						if(frame >= 0.0f){
							var elapse = elapsed_frame;
							ptcl.frame += elapse;
						} else {
							var elapse = -(frame);
							ptcl.frame = elapse;
						}
						// Past 12 frames the quad is cleared and its slot freed.
						if(ptcl.frame > ((12.0f))){
							this.ClearVtx(idx);
							ptcl.frame = rymFXObject.UNUSE_FRAME;
							p.use_count--;
							this.m_active_num--;

							--use_cnt; if(use_cnt == 0){
								break;
							}
							continue;
						}
						var at = ptcl.frame;
						// rate is age / 12; for example, age 6 gives 0.5.
						rate = at * 0.0833333358168602f;
					} else {
						var at = ptcl.frame;
						rate = at * 0.0833333358168602f;
					}
					Vector3 tmp_nor = base_nor;
					Vector3 tmp_tan = base_tan;

					// -------------------------------------------------------------
					// scl
					_scale.x = ptcl.scale_x;
					_scale.y = ptcl.scale_y;
					// -------------------------------------------------------------
					// opa
					float r,g,b;
					// Over the first fifth of life all three multipliers rise from 0 to 1. By rate
					// 0.5 they move to (0.753, 0.503, 1.0), and they reach 0 at rate 1. Example:
					// rate 0.1 gives 0.5 for each.
					if(rate < (0.200000002980232f)){
						rate *= (1.0f / (0.200000002980232f));
						r = rate;
						g = rate;
						b = rate;
					} else if(rate < (0.5f)){
						rate = (rate - (0.200000002980232f)) * (1.0f / ((0.5f) - (0.200000002980232f)));
						r = ((1.0f))+((0.753424644470215f) - ((1.0f)))*rate;
						g = ((1.0f))+((0.502935051918030f) - ((1.0f)))*rate;
						b = ((1.0f))+((1.0f) - ((1.0f)))*rate;
					} else {
						rate = (rate - (0.5f)) * (1.0f / ((1.0f) - (0.5f)));
						r = ((0.753424644470215f))+((0.0f) - ((0.753424644470215f)))*rate;
						g = ((0.502935051918030f))+((0.0f) - ((0.502935051918030f)))*rate;
						b = ((1.0f))+((0.0f) - ((1.0f)))*rate;
					}
					col.r = color.r * r;
					col.g = color.g * g;
					col.b = color.b * b;
					// -------------------------------------------------------------
					// 座標を更新。
					const int MASK_INFO_U = (1 << (16));
					const int MASK_INFO_V = (1 << (17));
					//
					if((ptcl.unique & MASK_INFO_U) == (uint)(0)){
						uv0.x = max_uv.x;
						uv1.x = min_uv.x;
					} else {
						uv0.x = min_uv.x;
						uv1.x = max_uv.x;
					}
					if((ptcl.unique & MASK_INFO_V) == (uint)(0)){
						uv0.y = max_uv.y;
						uv1.y = min_uv.y;
					} else {
						uv0.y = min_uv.y;
						uv1.y = max_uv.y;
					}
					//
					Vector3 pos;
					if(is_scl){
						pos.x = ptcl.pos.x * scl.x;
						pos.y = ptcl.pos.y * scl.y;
						pos.z = ptcl.pos.z * scl.z;
					} else {
						pos = ptcl.pos;
					}

					ptcl.init_rot.GetRotate( out pos, ref pos );
					// center is added here and subtracted again below. The vertex position is
					// therefore just the rotated, scaled offset, which is zero for these
					// particles.
					var vx = center.x;
					var vy = center.y;
					var vz = center.z;
					pos.x += vx;
					pos.y += vy;
					pos.z += vz;

					// ローカルィojク時の補正 
					pos.x -= center.x;
					pos.y -= center.y;
					pos.z -= center.z;
					
					// 最後にスケール加算。
					float scale_x = _scale.x * scl.x;
					float scale_y = _scale.y * scl.y;
					tmp_nor.x *= scale_x;
					tmp_nor.y *= scale_x;
					tmp_nor.z *= scale_x;
					tmp_tan.x *= scale_y;
					tmp_tan.y *= scale_y;
					tmp_tan.z *= scale_y;
					this.SetVtxPos( idx, ref pos, ref tmp_nor, ref tmp_tan );
					SetVtxUV( uvs, idx, ref uv0, ref uv1 );
					SetVtxColor( cols, idx, ref col );

					if(--use_cnt == 0){
						break;
					}
				}
			}
		}
		
		//==============================================================
		/** パーティクルデータ。 */
		class Ptcl
		{
			public Vector3 pos;					// 相対位置。			
			public float scale_x;			/**< scale_x */
			public float scale_y;			/**< scale_y */
			public uint unique;				/**< unique */
			public float frame = rymFXObject.UNUSE_FRAME;	/**< 現在の経過フレーム。使われていない場合は rymConst.UNUSE_FRAME */

			// 初期座標。
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
		}
		
		//==============================================================
		/** ブロック構造体。一つのブロックは16個の使用者が居る */
		class Block
		{
			public int use_count = 0;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[ 16 ];

			public Block( int idx )
			{
				this.idx_top = idx;
				for(int i = 0;i < 16;i++){
					this.ptcls[i] = new Ptcl();
				}
			}
		}
	}
}
