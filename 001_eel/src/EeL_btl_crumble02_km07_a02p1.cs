/*
 * Runs a particle layer of 32 quads, two blocks of 16 slots, on a claim-then-update pattern. Each
 * Update emits two particles per 2-frame tick into free slots (frame float.MaxValue) found through
 * a shared cursor. It then ages, moves and rebuilds each live particle's quad, and pushes vertices
 * and UVs to the mesh. Particles start at a random point on a flat rectangle and drift outward at
 * a constant speed. They shrink with age, and a rise-and-fall term is added to their drawn height.
 * Each claim or release must change both the block count and the active count.
 */
namespace eel
{
	internal class EeL_btl_crumble02_km07_a02p1 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_crumble02_km07_a02p1() : base(1) { }
		public override void	Init()
		{
			m_max_ptcl_num = 30;
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]{ new UnityEngine.Vector2(0,0), new UnityEngine.Vector2(0,0), new UnityEngine.Vector2(0,0), new UnityEngine.Vector2(0,0) };
			// 32 quads match the two 16-slot blocks; the same grey tint is applied to real_color
			// in UpdateParticle.
			this.InitMesh( 32, new UnityEngine.Color(0.502935f,0.502935f,0.502935f,1.0f) * m_plug.real_color, uvs );
			for( int j = 0; j < 2; ++j ){
				m_blocks[j] = new Block( j * 64 );
			}
		}
		
		public override void	Update( UnityEngine.Camera camera, float elapsed_frame )
		{
			Update_P1( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
			m_mesh.uv		= m_uvs;
		}
		
		private void	Update_P1( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float pfx_frame = (cur_frame -m_plug.start);
			bool	enable = m_plug.IsEnable( cur_frame );
			if( enable && CanEmit() ){
				m_emit_frame -= elapsed_frame;
				
				if( m_emit_frame <= 0.0f ){
					UnityEngine.Vector3 plug_pos = m_plug.transform.position;
					// Each pass is one 2-frame tick, and -m_emit_frame is how late it fires.
					// Example: from 1 with elapsed 4, ticks fire 3 and 1 frames late, four
					// particles in all.
					while( m_emit_frame <= 0.0f ){
						float	emit_frame = pfx_frame;
						float	frame_ratio = emit_frame / m_plug.frame_num;
						int		emit_n = 2;
						float	emit_offset_frame = -m_emit_frame;
						while( --emit_n >= 0 )
						{
							float	life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
							// Lateness beyond the life means the particle would already be dead,
							// so no slot is spent.
							if( emit_offset_frame <= life )
							{
								//	エミットできる
								Ptcl	ptcl = null;
								int		p_x = m_find_x;
								int		p_y = m_find_y;
								// Looks for a slot whose frame is float.MaxValue, starting at the
								// cursor and wrapping after block 1, for about 32 checks.
								int		n = 32;
								while( n > 0 ){
									Block	block = m_blocks[p_y];
									while( p_x < 16 ){
										if( block.ptcls[p_x].frame == float.MaxValue ){
											ptcl = block.ptcls[p_x];
											block.use_count++;
											m_active_num++;
											m_find_x = (p_x + 1);
											m_find_y = p_y;
											n = 0;
											break;
										}
										p_x++;
										n--;
									}
									if( ++p_y >= 2 ){
										p_y = 0;
									}
									p_x = 0;
								}
								// The next search resumes at slot 0 of the block after the one
								// where this search stopped.
								m_find_x = p_x;
								m_find_y = p_y;
								
								if( ptcl == null ){
									//	見つからなかった
									continue;
								}
								
								// The start offset is a flat random point with z = 0, scaled by
								// 0.25 in x and 2.5 in y. Below, the normalized offset becomes the
								// direction of travel.
								float	pos_x = m_rand.GetFloatSymmetry( 0.25f );
								float	pos_y = m_rand.GetFloatSymmetry( 2.5f );
								float	pos_z = 0.0f;
								
								ptcl.life = life;
								// The negative age holds the lateness, so the first UpdateParticle
								// pass advances this particle by exactly that many frames.
								ptcl.frame = -emit_offset_frame;
								ptcl.init_pos = plug_pos;
								ptcl.pos.x = pos_x;
								ptcl.pos.y = pos_y;
								ptcl.pos.z = pos_z;
								float	rot_z = ( m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI * 2.0f) );
								rhyme.rymUtil.QuaternionZXY( out ptcl.rot , rot_z, 0.0f, 0.0f );
								
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rhyme.rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI / 6.0f ), m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI / 6.0f ), m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI / 6.0f ) );

								// The x and y sizes are drawn separately around 0.125, so quads
								// can come out non-square.
								float	scale_x		= 0.125f + m_rand.GetFloatSymmetry( 0.05f );
								float	scale_y		= 0.125f + m_rand.GetFloatSymmetry( 0.05f );
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;

								ptcl.unique	= m_rand.GetUIntMax();
							}
						}
						m_emit_frame += 2.0f;
					}
				}
			}

			UpdateParticle( elapsed_frame );
		}

		private void	UpdateParticle( float elapsed_frame )
		{
			//	ＴＲＳ行列の取得
			UnityEngine.Vector3		base_pos;
			UnityEngine.Quaternion	base_rot;
			UnityEngine.Vector3		base_scale;
			rhyme.rymMatrix3x3		matrix;
			UnityEngine.Vector3		tmp_pos, bb_vec0, bb_vec1;
			bool	with_scale = this.GetTRS( out base_pos, out base_rot, out base_scale, out matrix, out tmp_pos, out bb_vec0, out bb_vec1 );

			bool	apply_frm = (elapsed_frame > 0.0f);
			UnityEngine.Vector2		tl = new UnityEngine.Vector2( 0.0f, 0.0f );
			UnityEngine.Vector2		br = new UnityEngine.Vector2( 1.0f, 1.0f );
			UnityEngine.Vector2		uv_tl = new UnityEngine.Vector2();
			UnityEngine.Vector2		uv_br = new UnityEngine.Vector2();
			// Alpha is the plug's alpha unchanged; this layer fades by shrinking, not by
			// transparency.
			UnityEngine.Color		plug_col = new UnityEngine.Color( m_plug.real_color.r*0.502935f, m_plug.real_color.g*0.502935f, m_plug.real_color.b*0.502935f, m_plug.real_color.a );
			// This pass does not set m_update_color, so colors are written only when a flag is
			// already set. Otherwise the color buffer keeps what it holds.
			bool	update_color = (m_plug.update_color | (m_update_color));

			UnityEngine.Quaternion	rot = new UnityEngine.Quaternion();
			UnityEngine.Vector3		scale = new UnityEngine.Vector3(1.0f, 1.0f, 1.0f );
			UnityEngine.Vector2[]	uvs = m_uvs;
			UnityEngine.Color[]		colors= m_colors;

			foreach( Block block in m_blocks ){
				if( block == null ){
					break;
				}
				if( block.use_count > 0 ){
					int		use_num = block.use_count;
					int		p_x = (block.ptcls.Length - 1);
					while( p_x >= 0 ){
						Ptcl	ptcl = block.ptcls[p_x];
						if( ptcl.frame != float.MaxValue ){
							int		idx0 = block.idx_top + (p_x << 2);

							float	life_ratio;
							float	delta_frame;
							if( apply_frm ){
								if( ptcl.frame >= 0.0f ){
									delta_frame = elapsed_frame;
									ptcl.frame += delta_frame;
								} else {
									// On the first update after a late spawn, the age jumps to the
									// owed lateness, and the step equals that lateness.
									delta_frame = -(ptcl.frame);
									ptcl.frame = delta_frame;
								}
								if( ptcl.frame > ptcl.life ){
									base.ClearVtx( idx0 );
									ptcl.frame = float.MaxValue; //	消しわすれ注意 帳尻が合わなくなる
									block.use_count--;
									m_active_num--;
									if( --use_num == 0 ){
										break;
									}
									continue;
								}
								float	l_frame = ptcl.frame;
								life_ratio = (l_frame / ptcl.life);
								// The speed is constant: 0.04 per frame along the jittered
								// direction.
								delta_frame = 0.04f * delta_frame;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * delta_frame;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * delta_frame;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * delta_frame;
							} else {
								float	l_frame = ptcl.frame;
								life_ratio = (l_frame / ptcl.life);
							}
							rot = ptcl.rot;

							float	scale_x, scale_y;
							{
								float	x_ratio = life_ratio;
								// The size follows 1 - 0.8r², which is 1 at birth, 0.8 at half
								// life and 0.2 at death, times the particle's own size.
								x_ratio *= x_ratio; //	easeIn
								scale_x = 1.0f + -0.8f * x_ratio;
								scale_y = 1.0f + -0.8f * x_ratio;
							}
							scale.x = ptcl.scale_x * scale_x;
							scale.y = ptcl.scale_y * scale_y;

							if( (ptcl.unique & 0x00010000) == 0 ){
								uv_tl.x = br.x;
								uv_br.x = tl.x;
							} else {
								uv_tl.x = tl.x;
								uv_br.x = br.x;
							}
							if( (ptcl.unique & 0x00020000) == 0 ){
								uv_tl.y = br.y;
								uv_br.y = tl.y;
							} else {
								uv_tl.y = tl.y;
								uv_br.y = br.y;
							}
							UnityEngine.Vector3	poss = ptcl.pos;
							
							if( with_scale ){
								tmp_pos.x = poss.x * base_scale.x;
								tmp_pos.y = poss.y * base_scale.y;
								tmp_pos.z = poss.z * base_scale.z;
							} else {
								tmp_pos = poss;
							}
							matrix.GetRotate( out tmp_pos, ref tmp_pos );
							tmp_pos.x = tmp_pos.x + base_pos.x;
							tmp_pos.y = tmp_pos.y + base_pos.y;
							tmp_pos.z = tmp_pos.z + base_pos.z;
							//	補整
							{
								// The height term 0.04t - 0.002·t(t+1)/2 is recomputed from the
								// age each update and never stored, so it does not build up in
								// pos. It is added after the base rotation, so it is not turned
								// with the base. It peaks near t = 19.5 at about 0.38, and by t =
								// 40 it is 1.6 - 1.64 = -0.04.
								float	t2 = ptcl.frame;
								tmp_pos.y = tmp_pos.y + t2 * 0.04f;
								
								//	t * (t+1) / 2
								t2 = ptcl.frame;
								float	grav_y = t2 * 0.5f * (t2 + 1.0f);
								tmp_pos.y = tmp_pos.y + grav_y * -0.002f;
							}
							base.Rot2VecBB( out bb_vec0, out bb_vec1, ref rot );
							// Taking the base position off leaves the rotated offset plus the
							// height term.
							tmp_pos.x = tmp_pos.x - base_pos.x;
							tmp_pos.y = tmp_pos.y - base_pos.y;
							tmp_pos.z = tmp_pos.z - base_pos.z;
							float	scale_x2 = scale.x * base_scale.x;
							float	scale_y2 = scale.y * base_scale.y;
							bb_vec0.x = bb_vec0.x * scale_x2;
							bb_vec0.y = bb_vec0.y * scale_x2;
							bb_vec0.z = bb_vec0.z * scale_x2;
							bb_vec1.x = bb_vec1.x * scale_y2;
							bb_vec1.y = bb_vec1.y * scale_y2;
							bb_vec1.z = bb_vec1.z * scale_y2;

							base.SetVtxPos( idx0, ref tmp_pos, ref bb_vec0, ref bb_vec1 );
							SetVtxUV( uvs, idx0, ref uv_tl, ref uv_br );
							if( update_color ){
								SetVtxColor( colors, idx0, ref plug_col );
							}

							if( --use_num == 0 ){
								break;
							}
						}
						--p_x;
					}
				}
			}// foreach block
		}
		
		private class	Ptcl
		{
			public UnityEngine.Vector3	pos;
			public UnityEngine.Vector3	init_pos;
			public float				life;
			public UnityEngine.Vector3	speed;
			public UnityEngine.Quaternion	rot;
			public float				scale_x;
			public float				scale_y;
			public float				frame = float.MaxValue;
			public uint					unique;
		}

		/// <summary>
		/// 16 slots over a 64-vertex range starting at idx_top; use_count is the number of live
		/// slots.
		/// </summary>
		private class Block
		{
			public int					use_count;
			public int					idx_top;
			public Ptcl[]				ptcls = new Ptcl[16];
			
			public Block( int idx )
			{
				idx_top = idx;
				for( int idx2 = 0; idx2 < 16; ++idx2 ){
					ptcls[idx2] = new Ptcl();
				}
			}
		}
		
		/// <summary>
		/// Two blocks must match InitMesh's 32, the search count of 32 and the wrap at 2.
		/// </summary>
		private Block[]				m_blocks = new Block[ 2 ];
	}
}
