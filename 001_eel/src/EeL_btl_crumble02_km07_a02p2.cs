/*
 * Runs a particle layer of 48 quads, three blocks of 16 slots. Each Update emits three particles
 * per 2-frame tick into free slots, marked by frame float.MaxValue and found through a shared
 * cursor. It then ages, moves, scales and fades each live particle and rebuilds its quad, before
 * pushing vertices and UVs to the mesh. New particles start inside a small lens-shaped volume and
 * move outward, slowing to a stop by the end of their life. Each claim or release must change both
 * the block count and the active count.
 */
namespace eel
{
	internal class EeL_btl_crumble02_km07_a02p2 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_crumble02_km07_a02p2() : base(2) { }
		public override void	Init()
		{
			m_max_ptcl_num = 45;
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]{ new UnityEngine.Vector2(0,0), new UnityEngine.Vector2(0,0), new UnityEngine.Vector2(0,0), new UnityEngine.Vector2(0,0) };
			// 48 quads, one per slot in three blocks of 16; the same tint is applied to real_color
			// in UpdateParticle.
			this.InitMesh( 48, new UnityEngine.Color(0.502935f,0.502935f,0.491194f,1.0f) * m_plug.real_color, uvs );
			for( int j = 0; j < 3; ++j ){
				// Four vertices per particle give each block a 64-vertex range, starting at j*64.
				m_blocks[j] = new Block( j * 64 );
			}
		}
		
		public override void	Update( UnityEngine.Camera camera, float elapsed_frame )
		{
			Update_P2( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
			m_mesh.uv		= m_uvs;
		}

		private void	Update_P2( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float pfx_frame = (cur_frame -m_plug.start);
			bool	enable = m_plug.IsEnable( cur_frame );
			if( enable && CanEmit() ){
				// The countdown may go negative; each loop pass below is one tick and adds 2.
				// Example: from 0 with elapsed 3, ticks fire 3 and 1 frames late, six particles,
				// leaving 1.
				m_emit_frame -= elapsed_frame;
				
				if( m_emit_frame <= 0.0f ){
					UnityEngine.Vector3 plug_pos = m_plug.transform.position;
					while( m_emit_frame <= 0.0f ){
						float	emit_frame = pfx_frame;
						float	frame_ratio = emit_frame / m_plug.frame_num;
						int		emit_n = 3;
						// This lateness becomes the particle's starting age.
						float	emit_offset_frame = -m_emit_frame;
						while( --emit_n >= 0 )
						{
							float	life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
							// If the lateness exceeds the drawn life, the particle is skipped
							// without taking a slot.
							if( emit_offset_frame <= life )
							{
								//	エミットできる
								Ptcl	ptcl = null;
								// The search walks the slots from the cursor, wrapping after block
								// 2, for about 48 checks.
								int		p_x = m_find_x;
								int		p_y = m_find_y;
								int		n = 48;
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
									if( ++p_y >= 3 ){
										p_y = 0;
									}
									p_x = 0;
								}
								// The cursor is left at slot 0 of the block after the one where
								// the search stopped, since p_y was already advanced and p_x
								// reset.
								m_find_x = p_x;
								m_find_y = p_y;
								
								if( ptcl == null ){
									//	見つからなかった
									continue;
								}
								
								float	rand = m_rand.GetFloat( UnityEngine.Mathf.PI );
								float	sin, cos;
								rhyme.rymSinCos.Get( rand, out sin, out cos );
								// The square root pushes samples outward, spreading them over an
								// ellipse with x radius 0.05 and y radius 0.1.
								float	ratio = rhyme.rymUtil.FastSqrt(m_rand.GetFloat());
								float	pos_x = 0.05f * ratio * sin;
								float	pos_y = 0.1f * ratio * cos;
								float	do_sin, do_cos;
								rand = ratio * (UnityEngine.Mathf.PI * 0.5f);
								rhyme.rymSinCos.Get( rand, out do_sin, out do_cos );
								// The sign is kept, with magnitude 1 - r². The depth then scales
								// by sqrt(cos(ratio·π/2)), which is up to ±0.1 at the center and 0
								// at the rim.
								rand = m_rand.GetFloatSymmetry();
								if( rand >= 0.0f ){
									rand = 1.0f - (rand * rand);
								} else {
									rand = -1.0f + (rand * rand);
								}
								float	pos_z = 0.1f * rand * rhyme.rymUtil.FastSqrt(do_cos);
								
								ptcl.life = life;
								// The negative age is paid off by UpdateParticle later in the same
								// call.
								ptcl.frame = -emit_offset_frame;
								ptcl.init_pos = plug_pos;
								ptcl.pos.x = pos_x;
								ptcl.pos.y = pos_y;
								ptcl.pos.z = pos_z;
								float	rot_z = ( (UnityEngine.Mathf.PI * 0.5f) + m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI * 1.5f ) );
								rhyme.rymUtil.QuaternionZXY( out ptcl.rot, rot_z, 0.0f, 0.0f );
								
								// The direction of travel is the start offset normalized, then
								// jittered on each axis by a symmetric random angle of scale π/6.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rhyme.rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI / 6.0f ), m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI / 6.0f ), m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI / 6.0f ) );

								// One random term serves both axes, giving square quads of size
								// 0.5 plus the term.
								float	scale_mom	= m_rand.GetFloatSymmetry( 0.25f );
								float	scale_x		= 0.5f + scale_mom;
								float	scale_y		= 0.5f + scale_mom;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;

								// Bits 16 and 17 choose the U and V mirroring in UpdateParticle.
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
			// The base transform from GetTRS places every quad. Its result says whether offsets
			// need the base scale.
			bool	with_scale = this.GetTRS( out base_pos, out base_rot, out base_scale, out matrix, out tmp_pos, out bb_vec0, out bb_vec1 );

			// At zero or negative elapsed time, nothing ages or moves and the quads are only
			// redrawn.
			bool	apply_frm = (elapsed_frame > 0.0f);
			UnityEngine.Vector2		tl = new UnityEngine.Vector2( 0.0f, 0.0f );
			UnityEngine.Vector2		br = new UnityEngine.Vector2( 1.0f, 1.0f );
			UnityEngine.Vector2		uv_tl = new UnityEngine.Vector2();
			UnityEngine.Vector2		uv_br = new UnityEngine.Vector2();
			UnityEngine.Color		col = m_plug.real_color;
			UnityEngine.Color		plug_col = new UnityEngine.Color();
			// This forces update_color true, so each live particle's full color, with its faded
			// alpha, is written every frame.
			m_update_color	= true;
			plug_col.r = col.r * 0.502935f;
			plug_col.g = col.g * 0.502935f;
			plug_col.b = col.b * 0.491194f;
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
					// Slots are walked from high to low; use_num ends the walk once every live
					// slot in the block is handled.
					int		p_x = (block.ptcls.Length - 1);
					while( p_x >= 0 ){
						Ptcl	ptcl = block.ptcls[p_x];
						if( ptcl.frame != float.MaxValue ){
							// Example: block 1, slot 3 starts at vertex 64 + 12 = 76.
							int		idx0 = block.idx_top + (p_x << 2);

							float	life_ratio;
							float	delta_frame;
							if( apply_frm ){
								if( ptcl.frame >= 0.0f ){
									delta_frame = elapsed_frame;
									ptcl.frame += delta_frame;
								} else {
									delta_frame = -(ptcl.frame);
									ptcl.frame = delta_frame;
								}
								// On expiry the quad is cleared and the slot is marked free. The
								// block count and the active count drop with it; skipping any of
								// these leaves the claim search and the early exit out of step.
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
								//	speed計算
								float	spd;
								{
									float	x_ratio = life_ratio;
									// spd = 0.04(1 - r)²: full speed at birth, a quarter at half
									// life, zero at death.
									x_ratio = -x_ratio * (x_ratio - 2.0f);
									spd = 0.04f + -0.04f * x_ratio;
									delta_frame = spd * delta_frame;
								}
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
								// The size dips from 1 to 0.5 over the first 10% of life, then
								// climbs back to 1.
								if( x_ratio < 0.1f ){ //	0 ... 0.1 ... 1.0
									x_ratio *= 10.0f;
									scale_x = 1.0f + -0.5f * x_ratio;
									scale_y = 1.0f + -0.5f * x_ratio;
								} else {
									x_ratio = (x_ratio - 0.1f) * 1.111111f;
									scale_x = 0.5f + 0.5f * x_ratio;
									scale_y = 0.5f + 0.5f * x_ratio;
								}
							}
							scale.x = ptcl.scale_x * scale_x;
							scale.y = ptcl.scale_y * scale_y;

							//	不透明度
							float	alpha;
							{
								float	x_ratio = life_ratio;
								// The fade rises over the first 20% of life and then falls
								// linearly to 0.
								if( x_ratio < 0.2f ){ //	0 ... 0.2 ... 1.0
									x_ratio *= 5.0f;
									alpha = x_ratio;
								} else {
									x_ratio = (x_ratio - 0.2f) * 1.25f;
									alpha = 1.0f - x_ratio;
								}
							}
							plug_col.a = col.a * alpha;

							// When the bit is clear the U ends swap (1 to 0), mirroring the
							// texture; bit 17 does the same for V.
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
							// Adding and later removing base_pos leaves a scaled, rotated offset
							// relative to the base for SetVtxPos.
							matrix.GetRotate( out tmp_pos, ref tmp_pos );
							tmp_pos.x = tmp_pos.x + base_pos.x;
							tmp_pos.y = tmp_pos.y + base_pos.y;
							tmp_pos.z = tmp_pos.z + base_pos.z;
							base.Rot2VecBB( out bb_vec0, out bb_vec1, ref rot );
							tmp_pos.x = tmp_pos.x - base_pos.x;
							tmp_pos.y = tmp_pos.y - base_pos.y;
							tmp_pos.z = tmp_pos.z - base_pos.z;
							// The quad axes carry the particle's size times the base scale.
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
							} else {
								SetVtxAlpha( colors, idx0, ref plug_col );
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
		
		/// <summary>
		/// The frame field is the age, the free mark (float.MaxValue) and, when negative, an unpaid
		/// head start.
		/// </summary>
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
		/// use_count is the number of live slots in this block's 64-vertex range.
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
		/// Must match InitMesh's 48, the search count and the wrap at 3.
		/// </summary>
		private Block[]				m_blocks = new Block[ 3 ];
	}
}
