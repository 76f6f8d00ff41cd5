/*
 * Emits thin streaks that burst outward. Every 2 frames a particle is placed 5 units from the
 * plug's origin at a random angle and travels outward at one unit per frame, living 30 frames. EeL
 * claims a slot and seeds speed, size, a random bit pattern and unset motion markers. CalcParticle
 * moves each particle, stretches its quad along the direction travelled since its last update,
 * turns that quad toward the camera, and fades it out. Slot state is shared through Ptcl.frame and
 * the block's use_count.
 */
namespace eel
{
	using System;
	using UnityEngine;
	using rhyme;

	internal class EeL_item_compose_01p1 : rymFXParticle2Base
	{
		/// <summary>
		/// prev_pos.x or move_dir.x equal to float.MaxValue means no position or direction has been
		/// recorded yet; bit 16 of unique chooses the UV flip.
		/// </summary>
		class Ptcl
		{
			public Vector3	pos;
			public Vector3	init_pos;
			public float	frame = float.MaxValue;
			public Vector3	speed;
			public float	scale_x, scale_y;
			public uint		unique;
			public Vector3	prev_pos;
			public Vector3	move_dir;
		}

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
		public EeL_item_compose_01p1() : base(1) {}

		//------------------------------------------------
		/*! @brief 初期化
		*/
		public override void Init()
		{
			m_max_ptcl_num = 15;

			Vector2[] uvs = new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2(), };
			InitMesh( 16, new Color(1,1,1,1) * m_plug.real_color, uvs );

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

			m_mesh.vertices = m_verts;
			// UVs differ per particle here, so they are pushed along with the vertices.
			m_mesh.uv = m_uvs;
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
					
					// Interval 2 frames, life 30: a long step emits several particles with
					// decreasing carried-over ages, skipping any already past 30.
					for( ; m_emit_frame <= 0f; m_emit_frame += 2.0f ) {
						float tmp0 = elapsed;
						float ratio = tmp0 / m_plug.frame_num;

						float lifetime;
						{
							lifetime = -m_emit_frame;
							if (lifetime > 30.0f)
								continue;
						}

						Ptcl p1 = null;
						int x1 = m_find_x, y1 = m_find_y;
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
							p1.frame = -lifetime;
							p1.init_pos = pos;
							{
								// A random angle up to 2π puts the particle on a radius-5 circle
								// in the local XY plane; normalizing that offset gives a unit
								// outward speed.
								float angle = m_rand.GetFloat( (6.283185f) );
								p1.pos.x = rymSinCos.Sin(angle) * 5.0f;
								p1.pos.y = rymSinCos.Cos(angle) * 5.0f;
								p1.pos.z = 0;
							}
							p1.speed = p1.pos;
							p1.speed.Normalize();
							{
								float x, y;
								// Width 25 ± 12.5 and length 200 ± 100, drawn independently.
								x = 25 + m_rand.GetFloatSymmetry( 12.5f );
								y = 200 + m_rand.GetFloatSymmetry( 100.0f );
								p1.scale_x = x; p1.scale_y = y;
							}
							p1.unique = m_rand.GetUIntMax();

							{
								p1.prev_pos.x = float.MaxValue;
							}
							{
								p1.move_dir.x = float.MaxValue;
							}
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

			Vector2 uv_left = new Vector2(0,0);
			Vector2 uv_right = new Vector2(1,1);
			Vector2 uv1 = new Vector2();
			Vector2 uv2 = new Vector2();

			Color inst_color = m_plug.real_color;
			Color f1;
			{
				m_update_color = true;

				f1.r = inst_color.r;
			}

			Vector3 scale1 = new Vector3(1,1,1);
			Vector2[] tm_uvs = m_uvs;
			Color[] tm_colors = m_colors;;

			foreach( Block b in m_blocks ) {
				if( b == null ) break;
				if( b.use_count <= 0 ) continue;

				int use_count = b.use_count;
			for( int i=15; i>=0; i-- ) {
				Ptcl p = b.ptcls[i];
				if( p.frame == float.MaxValue ) continue;
				int idx = b.idx_top + (i<<2);

				// パーティクルの生存確認。
				float ratio;	// 寿命に対する経過率。
				{
					float tmp0;
					if( is_dt_plus ) {
						if( p.frame >= 0 ) {
							// tmp0 is the time to move by: the step for an existing particle, or
							// its whole carried-over age for a new one, so a particle born
							// mid-step starts where it would have drifted to.
							tmp0 = elapsed_frame;
							p.frame += tmp0;
						}
						else {
							tmp0 = -p.frame;
							p.frame = tmp0;
						}
						if( p.frame > 30 ) {
							ClearVtx( idx );
							p.frame = float.MaxValue;
							b.use_count--; m_active_num--;
							if( --use_count == 0 ) break;
							continue;
						}
						// ratio is roughly age/30; while paused the position does not move.
						ratio = p.frame * 0.033333f;

						// 座標確定。
						{
							float tmp1 = tmp0;
							p.pos.x = p.pos.x + (p.speed.x * tmp1);
							p.pos.y = p.pos.y + (p.speed.y * tmp1);
							p.pos.z = p.pos.z + (p.speed.z * tmp1);
						}
					}
					else {
						tmp0 = p.frame;
						ratio = tmp0 * 0.033333f;
					}
				}

				// 大きさ確定。
				{
					float scale_ratio = ratio;
					// Grows with r²: at r = 0.5 width is 0.4 and length 0.65 of the seeded sizes,
					// reaching 1 and 2 at the end of life.
					scale_ratio *= scale_ratio;
					float x, y;
					x = 0.2f + 0.8f * scale_ratio;
					y = 0.2f + 1.8f * scale_ratio;
					scale1.x = p.scale_x*x;
					scale1.y = p.scale_y*y;
				}

				// 色計算
				{
					float t = ratio;
					// Red stays at the plug color set once before the loop; green falls to 0 and
					// blue from about half to 0, so the streak reddens. Alpha is 1 - r², giving
					// 0.75 at r = 0.5.
					f1.g = inst_color.g * (1 - t);
					f1.b = inst_color.b * (0.50293499f + -0.50293499f * t);
				}
				{
					float tmp0 = ratio;
					tmp0 *= tmp0;
					tmp0 = 1 - tmp0;
					f1.a = inst_color.a * tmp0;
				}

				// UV確定。
				if( (p.unique&0x00010000)==0 ) {
					uv1.x = uv_right.x;
					uv2.x = uv_left.x;
				} else {
					uv1.x = uv_left.x;
					uv2.x = uv_right.x;
				}

				uv1.y = uv_left.y;
				uv2.y = uv_right.y;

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
						
					scale_mat.GetRotate( out pos, ref pos );

					pos.x += trans.x;
					pos.y += trans.y;
					pos.z += trans.z;

					// The first visit only records the position relative to trans and draws
					// nothing, since no direction exists yet.
					if( p.prev_pos.x == float.MaxValue ) {
						p.prev_pos.x = pos.x - trans.x;
						p.prev_pos.y = pos.y - trans.y;
						p.prev_pos.z = pos.z - trans.z;
						if( --use_count == 0 ) break;
						continue;
					}

					{
						up.x = pos.x - trans.x - p.prev_pos.x;
						up.y = pos.y - trans.y - p.prev_pos.y;
						up.z = pos.z - trans.z - p.prev_pos.z;

						float len = up.x*up.x + up.y*up.y + up.z*up.z;
						// Movement over 0.01 units (squared length above 0.0001) sets a new unit
						// direction and advances prev_pos. Smaller steps reuse the last direction,
						// and a particle with none yet is not drawn.
						if( len > 0.0001f ) {
							len = 1.0f / Mathf.Sqrt(len);
							up.x *= len; up.y *= len; up.z *= len;
							p.move_dir = up;
							p.prev_pos.x = pos.x - trans.x;
							p.prev_pos.y = pos.y - trans.y;
							p.prev_pos.z = pos.z - trans.z;
						} else if( p.move_dir.x != float.MaxValue ) {
							up = p.move_dir;
						} else {
							if( --use_count == 0 ) break;
							continue;
						}
					}
					{
						if (up.x == 0 && up.y == 0 && up.z == 0) {
							right = rymFXObject._cam_right;
						}
						else {
							// right is up crossed with the vector to the camera, computed while
							// pos still includes trans, so the streak lies along its motion but
							// turns its face toward the camera.
							float tmp0 = (rymFXObject._cam_pos.x - pos.x),
								  tmp1 = (rymFXObject._cam_pos.y - pos.y),
								  tmp2 = (rymFXObject._cam_pos.z - pos.z);
							right.x = up.y * tmp2 - tmp1 * up.z;
							right.y = up.z * tmp0 - tmp2 * up.x;
							right.z = up.x * tmp1 - tmp0 * up.y;
							right.Normalize();
						}
					}

					pos.x -= trans.x;
					pos.y -= trans.y;
					pos.z -= trans.z;
					{
						// Moves the quad's center forward along the motion direction by the same
						// length that scales up below.
						float offset_y = scale1.y * scale.y;
						pos.x += up.x * offset_y;
						pos.y += up.y * offset_y;
						pos.z += up.z * offset_y;
					}
				}

				// 大きさの考慮。
				{
					float tmp0, tmp1;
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
				rymFXParticle2Base.SetVtxUV( tm_uvs, idx, ref uv1, ref uv2 );
				rymFXParticle2Base.SetVtxColor( tm_colors, idx, ref f1 );

				if( --use_count == 0 ) break;
			}/* for( パーティクル数分) */
			}/* foreach( Block ) */
		}
	}
}
