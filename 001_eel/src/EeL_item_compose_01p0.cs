/*
 * Draws a camera-facing quad effect where each particle is one billboard at the plug's origin.
 * Over a 20-frame life it shrinks from 500 to 25 units, shifts from light blue toward red, and
 * fades in and then out. EeL spends elapsed time on emission every 6 frames and claims free slots
 * in the single 16-slot block. CalcParticle then ages each live slot, frees expired ones, and
 * rewrites their vertices and colors. Both passes share slot state through Ptcl.frame and the
 * block's use_count.
 */
namespace eel
{
	using UnityEngine;
	using rhyme;

	internal class EeL_item_compose_01p0 : rymFXParticle2Base
	{
		/// <summary>
		/// frame holds the particle's age: float.MaxValue marks a free slot, and a negative value
		/// marks a particle spawned this step whose carried-over age is not yet applied.
		/// </summary>
		class Ptcl
		{
			public Vector3	pos;
			public Vector3	init_pos;
			public float	frame = float.MaxValue;
		}

		/// <summary>
		/// Holds 16 particle slots; use_count is the number of live slots, letting CalcParticle
		/// skip empty blocks and stop early, and idx_top is the first vertex of the block's quads.
		/// </summary>
		class Block
		{
			public int		use_count;
			public int		idx_top;
			public Ptcl[]		ptcls = new Ptcl[16];

			// Constructor
			public Block( int idx )
			{
				idx_top = idx;
				for( int i=0; i<16; i++ ) ptcls[i] = new Ptcl();
			}
		}



		private Block[]			m_blocks = new Block[1];


		// Constructor
		public EeL_item_compose_01p0() : base(0) {}

		//------------------------------------------------
		/*! @brief 初期化
		*/
		public override void Init()
		{
			m_max_ptcl_num = 3;

			Vector2[] uvs = new Vector2[] { new Vector2(0,0), new Vector2(1,0), new Vector2(0,1), new Vector2(1,1), };
			InitMesh( 16, new Color(1,1,1,1) * m_plug.real_color, uvs );

			// Each slot owns four vertices, so block i starts at vertex i*64; with one block the
			// only start is 0.
			for( int i=0; i<1; i++ ) m_blocks[i] = new Block( i * 64 );
		}

		//------------------------------------------------
		/*! @brief 更新

		@param[in]	camera			カメラの参照。
		@param[in]	elapsed_frame	経過フレーム数。
		*/
		public override void Update( Camera camera, float elapsed_frame )
		{
			EeL( elapsed_frame, m_fx.GetCurFrame(), true );

			// CalcParticle inside EeL has just refilled m_verts; UVs stay the fixed full-texture
			// set from Init, so only vertices are pushed.
			m_mesh.vertices = m_verts;
		}

		//------------------------------------------------
		private void EeL( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float elapsed = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable( cur_frame );

			if( is_enable && CanEmit() ) {
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ) {
					Vector3 pos = m_plug.transform.position;
					
					// Emits one particle per 6 frames of accumulated time, each extra one in a
					// long step born older. Example: m_emit_frame at 2 and a 14-frame step leave
					// -12, giving particles aged 12, 6 and 0 and ending at 6.
					for( ; m_emit_frame <= 0f; m_emit_frame += 6.0f ) {
						float tmp0 = elapsed;
						float ratio = tmp0 / m_plug.frame_num;

						float lifetime;
						{
							// Time already lived inside this step; a particle older than its
							// 20-frame life would already be dead, so it is skipped.
							lifetime = -m_emit_frame;
							if (lifetime > 20.0f)
								continue;
						}

						Ptcl p1 = null;
						int x1 = m_find_x, y1 = m_find_y;
						// Scans slots from the saved cursor, counting misses in j, and takes the
						// first whose frame is float.MaxValue; if none is free the particle is
						// dropped.
						for( int j=16; j>0; ) {
							Block b = m_blocks[y1];
							for( ; x1<16; x1++ ) {
								if( b.ptcls[x1].frame == float.MaxValue ) {
									p1 = b.ptcls[x1]; b.use_count++; m_active_num++;
									m_find_x = x1+1; m_find_y = y1; j = 0;
									break;
								}
								j--;
							}
							x1 = 0; if( ++y1 >= 1 ) y1 = 0;
						}
						m_find_x = x1; m_find_y = y1;
						if( p1 == null ) continue;

						{
							// Stored negated so CalcParticle knows this age has not been applied
							// yet.
							p1.frame = -lifetime;
							p1.init_pos = pos;
							p1.pos.x = p1.pos.y = p1.pos.z = 0;
						}
					}
				}
			}

			CalcParticle( elapsed_frame );
		}
	
		//------------------------------------------------
		private void CalcParticle( float elapsed_frame )
		{
			// マトリクスの計算。
			Vector3 trans; Quaternion ii_quat; Vector3 scale; rymMatrix3x3 scale_mat;
			Vector3 pos; Vector3 right; Vector3 up;
			bool has_trs = GetTRS( out trans, out ii_quat, out scale, out scale_mat, out pos, out right, out up );
			
			bool is_dt_plus = (elapsed_frame>0);

			Color inst_color = m_plug.real_color;
			Color f1;

			m_update_color = true;

			Vector3 cam_r; Vector3 cam_u;
			{
				// Camera right and up vectors, shared by every particle so each quad faces the
				// camera.
				Quaternion quat = rymFXObject._cam_rot * new Quaternion(0,0,0,1);  // Cameraの回転のみ抽出
				Rot2Vec( out cam_r, out cam_u, ref quat );
			}
			Vector3 scale1 = new Vector3(1,1,1);
			Vector2[] tm_uvs = m_uvs;
			Color[] tm_colors = m_colors;;

			foreach( Block b in m_blocks ) {
				if( b == null ) break;
				if( b.use_count <= 0 ) continue;

				// Local count of live slots still to visit, so the loop stops after the last one.
				int use_count = b.use_count;
			for( int i=15; i>=0; i-- ) {
				Ptcl p = b.ptcls[i];
				if( p.frame == float.MaxValue ) continue;
				int idx = b.idx_top + (i<<2);

				// パーティクルの生存確認。
				float ratio;	// 寿命に対する経過率。
				{
					float tmp0;
					// Ages only when time moves forward: a new particle takes its carried-over
					// age, an older one adds elapsed_frame. Past 20 frames its quad is cleared and
					// the slot freed. On a zero or negative step, age and ratio stay frozen.
					if( is_dt_plus ) {
						if( p.frame >= 0 ) {
							tmp0 = elapsed_frame;
							p.frame += tmp0;
						}
						else {
							tmp0 = -p.frame;
							p.frame = tmp0;
						}
						if( p.frame > 20 ) {
							ClearVtx( idx );
							p.frame = float.MaxValue;
							b.use_count--; m_active_num--;
							if( --use_count == 0 ) break;
							continue;
						}
						tmp0 = p.frame;
						// ratio = age/20, so age 10 gives 0.5.
						ratio = tmp0 * 0.05f;
					}
					else {
						tmp0 = p.frame;
						ratio = tmp0 * 0.05f;
					}
				}

				right = cam_r;
				up = cam_u;

				// 大きさ確定。
				{
					float scale_ratio = ratio;
					// Ease-out curve 2r - r², so size drops fast at first: r = 0.5 gives 0.75, x =
					// 0.2875, a 143.75-unit quad; r = 1 gives 25 units.
					scale_ratio = -scale_ratio * (scale_ratio-2);
					float x, y;
					x = 1 + -0.95f * scale_ratio;
					y = 1 + -0.95f * scale_ratio;
					scale1.x = 500f * x;
					scale1.y = 500f * y;
				}

				// 色計算
				{
					float tmp0;
					{
						float t = ratio;
						f1.r = inst_color.r * (0.377691f + 0.62230903f * t);
						f1.g = inst_color.g * (0.753425f + -0.500979f * t);
						f1.b = inst_color.b * (1 + -0.87279797f * t);
					}
					{
						tmp0 = ratio;
						// Alpha rises linearly to full at r = 0.5, holds until 0.6, then falls to
						// 0 at r = 1; r = 0.8 gives half alpha.
						if (tmp0 < 0.5f) {
							tmp0 *= 2;
							f1.a = inst_color.a * tmp0;
						} else
						if (tmp0 < 0.6f) {
							tmp0 = (tmp0 - 0.5f) * 9.999998f;
							f1.a = inst_color.a;
						} else {
							tmp0 = (tmp0 - 0.6f) * 2.5f;
							f1.a = inst_color.a * (1 - tmp0);
						}
					}
				}


				// VertPos作成。
				{
					// パーティクルローカルのポジション。m_plug.transformに対して。
					if( has_trs ) {
						// Scale考慮。
						pos.x = p.pos.x * scale.x;
						pos.y = p.pos.y * scale.y;
						pos.z = p.pos.z * scale.z;
					} else
						pos = p.pos;
						
						// Runs for both branches despite the indentation.
						scale_mat.GetRotate( out pos, ref pos );

						pos.x += trans.x;
						pos.y += trans.y;
						pos.z += trans.z;

						pos.x -= trans.x;
						pos.y -= trans.y;
						pos.z -= trans.z;
				}

				// 大きさの考慮。
				{
					float tmp0, tmp1;
					// Quad extents combine the particle size with the plug scale from GetTRS.
					tmp0 = scale1.x * scale.x;
					tmp1 = scale1.y * scale.y;
					right.x = right.x * tmp0;
					right.y = right.y * tmp0;
					right.z = right.z * tmp0;
					up.x = up.x * tmp1;
					up.y = up.y * tmp1;
					up.z = up.z * tmp1;
				}
				SetVtxPos( idx, ref pos, ref right, ref up );
				rymFXParticle2Base.SetVtxColor( tm_colors, idx, ref f1 );

				if( --use_count == 0 ) break;
			}/* for( パーティクル数分) */
			}/* foreach( Block ) */
		}
	}
}
