/*
 * Runs one particle layer of an effect. Update reads the effect's current frame. update_ spawns
 * particles on a countdown timer into free slots of a fixed pool. update_ptcl_ ages each live
 * particle, retires it after 15 frames and writes its quad's positions, UVs and colors into the
 * mesh arrays that Init sets up. Each particle is pinned to the emitter's position and rotation at
 * spawn, grows from 0.25 to 2.5 in scale and darkens through three linear color stages to zero.
 * Init must run before Update, because the blocks and arrays it creates are used on every update.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	//===================================================================
	/**
	 * ショットノーマルTPLのレイヤ3。
	 * 
	 * このファイルで定義しているクラスは全部ショットノーマルTPL専用だが、
	 * 名前の被りを防ぐためにEeL_shot_をわざわざ付けている。
	 * 
	 * @attention <b>必ずrymFXParticle2Baseを継承する事</b>。
	 */
	internal class
	EeL_btl_shot_normal_01p3 : rymFXParticle2Base
	{
		//-------------------------------------------------------------
		// メンバ変数。
		private Block[] m_blocks = new Block[ (16) / 16 ];

		//==============================================================
		/**
		 * コンストラクタ。
		 */
		public
		EeL_btl_shot_normal_01p3() : base( 3 )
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
				// m_emit_frame counts down to the next spawn. When elapsed_frame overshoots it,
				// the value goes negative, and its size is how many frames late the spawn is.
				this.m_emit_frame -= elapsed_frame;
				if(this.m_emit_frame <= 0.0f){
					var pos = this.m_plug.transform.position;
					var qua = this.m_plug.transform.rotation;

					var rot = new rymMatrix3x3();
					rot.FromQuaternion( ref qua );

					// Loops so that a large elapsed_frame can release several spawns in one call.
					// Each spawn moves the countdown on by 100 frames.
					while(this.m_emit_frame <= 0.0f){
						float t = delta_frame;
						float rate = t / (m_plug.frame_num);

						var f = -this.m_emit_frame;
						// A spawn more than 15 frames late would already be past the particle's
						// 15-frame life, so it is skipped without taking a slot. Example:
						// m_emit_frame at -20 gives f = 20, so the loop only adds 100.
						if(f > (15.0f)){
							this.m_emit_frame += 100.0f;
							continue;
						}
						
						Ptcl p = null;
						{
							// Searches up to 16 slots for one whose frame is UNUSE_FRAME, starting
							// from the cursor left by the previous search and wrapping across
							// blocks. If every slot is in use, p stays null.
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
								// This runs even after a hit, so the saved slot cursor restarts at
								// 0 and the block cursor moves on (wrapping to 0 with one block).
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
							// The emitter's position and rotation at this moment are stored, so
							// the particle stays where it was spawned even if the emitter moves.
							// Its frame, -f, tells update_ptcl_ how far to age it on its first
							// pass.
							p.init_rot = rot;

							p.pos.x = p.pos.y = p.pos.z = 0.0f;
							p.unique = this.m_rand.GetUIntMax();
						}
						// The interval is charged whether or not a slot was found, so a full pool
						// drops the spawn rather than retrying it.
						this.m_emit_frame += 100.0f;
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
			// GetTRS supplies the center that positions are made relative to, and scl. When is_scl
			// is true, scl scales positions; it also scales every quad's size below.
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
			// The quad axes come from the camera rotation once per call and are shared by every
			// particle in this layer.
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
	
				// use_cnt counts the live particles still to visit in this block. The loop stops
				// once the last one is drawn or retired.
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
					// Particles age only when time moved forward. With elapsed_frame at 0 they are
					// redrawn at their current age.
					if(is_frame){
						if(frame >= 0.0f){
							var elapse = elapsed_frame;
							ptcl.frame += elapse;
						} else {
							// A negative frame marks a late spawn: the particle jumps straight to
							// that lateness. Example: frame -2 becomes 2.
							var elapse = -(frame);
							ptcl.frame = elapse;
						}
						// Past 15 frames the quad is cleared, the slot is returned to UNUSE_FRAME
						// and both the block and layer counts are reduced.
						if(ptcl.frame > (15.0f)){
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
						rate = at * 0.0666666651f;
					} else {
						var at = ptcl.frame;
						rate = at * 0.0666666651f;
					}
					// rate is age / 15. Size grows linearly from 0.1 to 1.0 and is multiplied by
					// 2.5. Example: rate 0.5 gives (0.1 + 0.9 * 0.5) * 2.5 = 1.375.
					Vector3 tmp_nor = base_nor;
					Vector3 tmp_tan = base_tan;

					// -------------------------------------------------------------
					// scl
					_scale.x = ((0.100000001490116f)+(((1.0f))-((0.100000001490116f)))*rate)*((2.5f));
					_scale.y = ((0.100000001490116f)+(((1.0f))-((0.100000001490116f)))*rate)*((2.5f));
					// -------------------------------------------------------------
					// opa
					float r,g,b;
					// Color multipliers are piecewise linear in three stages: 0 to 0.2, 0.2 to 0.5
					// and 0.5 to 1. Each stage remaps rate to 0..1, and the last stage ends at 0.
					// Example: rate 0.35 becomes 0.5 in the second stage.
					if(rate < (0.200000002980232f)){
						rate *= (1.0f / (0.200000002980232f));
						r = ((1.0f))+((0.753424644470215f) - ((1.0f)))*rate;
						g = ((1.0f))+((0.753424644470215f) - ((1.0f)))*rate;
						b = ((1.0f))+((0.878669f) - ((1.0f)))*rate;
					} else if(rate < (0.5f)){
						rate = (rate - (0.200000002980232f)) * (1.0f / ((0.5f) - (0.200000002980232f)));
						r = ((0.753424644470215f))+((0.064579f) - ((0.753424644470215f)))*rate;
						g = ((0.753424644470215f))+((0.0f) - ((0.753424644470215f)))*rate;
						b = ((0.878669f))+((0.252446f) - ((0.878669f)))*rate;
					} else {
						rate = (rate - (0.5f)) * (1.0f / ((1.0f) - (0.5f)));
						r = ((0.064579f))+((0.0f) - ((0.064579f)))*rate;
						g = (0.0f);
						b = ((0.252446f))+((0.0f) - ((0.252446f)))*rate;
					}
					col.r = color.r * r;
					col.g = color.g * g;
					col.b = color.b * b;
					// -------------------------------------------------------------
					// 座標を更新。
					const int MASK_INFO_U = (1 << (16));
					// A clear bit puts 1 on uv0 and 0 on uv1, and a set bit the reverse, so each
					// particle's texture is randomly flipped in U and in V.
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
			public float frame = rymFXObject.UNUSE_FRAME;	/**< 現在の経過フレーム。使われていない場合は rymConst.UNUSE_FRAME */

			// 初期座標。
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;

			public uint unique;
		}
		
		//==============================================================
		/** ブロック構造体。一つのブロックは16個の使用者が居る */
		class Block
		{
			/// <summary>
			/// use_count is the number of slots in ptcls that are not UNUSE_FRAME. It changes
			/// together with m_active_num.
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
