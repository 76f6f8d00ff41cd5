/*
 * Runs one particle layer of up to 48 four-vertex quads, held as three blocks of 16 slots. Init
 * builds the mesh and the blocks. Each Update first emits new particles on a 2-frame timer, then
 * ages, moves and rebuilds the vertex, UV and color data of every live particle, and last pushes
 * vertices and UVs to the mesh. A slot is free when its frame is float.MaxValue. Emission claims
 * free slots through a shared search cursor, and the update pass frees slots whose age has passed
 * their life. Every claim and every release must change the block's count and the active count
 * together.
 */
namespace eel
{
	internal class EeL_btl_crumble02_km07_a02p0 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_crumble02_km07_a02p0() : base(0) { }
		public override void	Init()
		{
			m_max_ptcl_num = 45;
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]{ new UnityEngine.Vector2(0,0), new UnityEngine.Vector2(0,0), new UnityEngine.Vector2(0,0), new UnityEngine.Vector2(0,0) };
			// 48 quads is one per pool slot (3 × 16). The same grey tint is applied again to
			// real_color in UpdateParticle.
			this.InitMesh( 48, new UnityEngine.Color(0.502935f,0.502935f,0.491194f,1.0f) * m_plug.real_color, uvs );
			for( int j = 0; j < 3; ++j ){
				// Each particle owns four consecutive vertices, so a 16-slot block spans 64
				// vertices and block j starts at vertex j*64 (0, 64, 128).
				m_blocks[j] = new Block( j * 64 );
			}
		}
		public override void	Update( UnityEngine.Camera camera, float elapsed_frame )
		{
			Update_P0( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
			m_mesh.uv		= m_uvs;
		}
		private void	Update_P0( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float pfx_frame = (cur_frame -m_plug.start);
			bool	enable = m_plug.IsEnable( cur_frame );
			if( enable && CanEmit() ){
				// m_emit_frame counts down to the next tick and can go negative when one update
				// spans several ticks; each pass of the loop below pays off one tick by adding 2.
				// Example: from 0 with elapsed 5, ticks fire 5, 3 and 1 frames late, emitting 9
				// particles and leaving 1.
				m_emit_frame -= elapsed_frame;
				
				if( m_emit_frame <= 0.0f ){
					UnityEngine.Vector3 plug_pos = m_plug.transform.position;
					while( m_emit_frame <= 0.0f ){
						float	emit_frame = pfx_frame;
						float	frame_ratio = emit_frame / m_plug.frame_num;
						int		emit_n = 3;
						// How many frames late this tick fires; this lateness becomes the new
						// particle's head start in age.
						float	emit_offset_frame = -m_emit_frame;
						while( --emit_n >= 0 )
						{
							float	life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
							// A head start longer than the life would make the particle dead on
							// arrival, so no slot is spent on it.
							if( emit_offset_frame <= life )
							{
								//	エミットできる
								Ptcl	ptcl = null;
								// The search starts at the cursor and walks the slots in order,
								// wrapping from the last block to the first, for about 48 checks.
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
								// The next search resumes from here: slot 0 of the block after the
								// one where this search stopped, because p_y has already been
								// advanced and p_x reset.
								m_find_x = p_x;
								m_find_y = p_y;
								
								if( ptcl == null ){
									//	見つからなかった
									continue;
								}
								
								float	rand = m_rand.GetFloat( UnityEngine.Mathf.PI );
								float	sin, cos;
								rhyme.rymSinCos.Get( rand, out sin, out cos );
								// Taking the square root of the random radius pushes samples away
								// from the center, which spreads them over the area of the ellipse
								// (x radius 0.1, y radius 2.5).
								float	ratio = rhyme.rymUtil.FastSqrt(m_rand.GetFloat());
								float	pos_x = 0.1f * ratio * sin;
								float	pos_y = 2.5f * ratio * cos;
								float	do_sin, do_cos;
								rand = ratio * (UnityEngine.Mathf.PI * 0.5f);
								rhyme.rymSinCos.Get( rand, out do_sin, out do_cos );
								// The sign is kept but the magnitude becomes 1 - r², which favours
								// values near ±1. The depth is then scaled by
								// sqrt(cos(ratio·π/2)), so z reaches ±0.25 at the center (ratio 0)
								// and drops to 0 at the rim (ratio 1).
								rand = m_rand.GetFloatSymmetry();
								if( rand >= 0.0f ){
									rand = 1.0f - (rand * rand);
								} else {
									rand = -1.0f + (rand * rand);
								}
								float	pos_z = 0.25f * rand * rhyme.rymUtil.FastSqrt(do_cos);
								
								ptcl.life = life;
								// A negative frame means the head start is still owed;
								// UpdateParticle, later in this same call, turns it into a
								// positive age.
								ptcl.frame = -emit_offset_frame;
								ptcl.init_pos = plug_pos;
								ptcl.pos.x = pos_x;
								ptcl.pos.y = pos_y;
								ptcl.pos.z = pos_z;
								float	rot_z = ( (UnityEngine.Mathf.PI * 0.5f) + m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI * 1.5f ) );
								rhyme.rymUtil.QuaternionZXY( out ptcl.rot, rot_z, 0.0f, 0.0f );
								
								// The particle moves outward from the emitter along its start
								// offset. That direction is then jittered on each axis by a
								// symmetric random angle of scale π/6.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rhyme.rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI / 6.0f ), m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI / 6.0f ), m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI / 6.0f ) );

								// One shared random term keeps the x and y sizes equal, so the
								// quad is not stretched.
								float	scale_mom	= m_rand.GetFloatSymmetry( 0.25f );
								float	scale_x		= 1.0f + scale_mom;
								float	scale_y		= 1.0f + scale_mom;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;

								// Bits 16 and 17 of this value pick the U and V flips in
								// UpdateParticle.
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
			// GetTRS fills in the base position, scale and rotation matrix. Its result tells
			// whether the base scale must be applied to particle offsets.
			bool	with_scale = this.GetTRS( out base_pos, out base_rot, out base_scale, out matrix, out tmp_pos, out bb_vec0, out bb_vec1 );

			bool	apply_frm = (elapsed_frame > 0.0f);
			UnityEngine.Vector2		tl = new UnityEngine.Vector2( 0.0f, 0.0f );
			UnityEngine.Vector2		br = new UnityEngine.Vector2( 1.0f, 1.0f );
			UnityEngine.Vector2		uv_tl = new UnityEngine.Vector2();
			UnityEngine.Vector2		uv_br = new UnityEngine.Vector2();
			UnityEngine.Color		col = m_plug.real_color;
			UnityEngine.Color		plug_col = new UnityEngine.Color();
			// Because this is set, update_color is true, so every live particle gets a full color
			// write each frame, carrying its own faded alpha.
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
					// Slots are visited from 15 down to 0. use_num counts the live slots still to
					// handle, so the scan ends after the last one.
					int		p_x = (block.ptcls.Length - 1);
					while( p_x >= 0 ){
						Ptcl	ptcl = block.ptcls[p_x];
						if( ptcl.frame != float.MaxValue ){
							// This is the particle's first vertex; for example, block 2, slot 5
							// gives 128 + 20 = 148.
							int		idx0 = block.idx_top + (p_x << 2);

							float	life_ratio;
							float	delta_frame;
							if( apply_frm ){
								if( ptcl.frame >= 0.0f ){
									delta_frame = elapsed_frame;
									ptcl.frame += delta_frame;
								} else {
									// On the first update after a late spawn, the age jumps to the
									// owed head start instead of growing by elapsed_frame; for
									// example, -3 becomes 3, with a 3-frame step.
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
								//	speed計算
								float	spd;
								{
									float	x_ratio = life_ratio;
									// x_ratio = r(2 - r), so spd = 0.04(1 - r)². That is 0.04 at
									// birth, 0.01 at half life and 0 at death.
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
								// The size shrinks from 1 to 0.5 over the first tenth of life,
								// then grows back to 1 (1.111111 ≈ 1/0.9). Example: r = 0.55 gives
								// 0.45·1.111111 ≈ 0.5, so a size of 0.75.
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
								// Alpha rises from 0 to 1 over the first fifth of life, then falls
								// to 0; for example, r = 0.6 gives 1 - 0.4·1.25 = 0.5.
								if( x_ratio < 0.2f ){ //	0 ... 0.2 ... 1.0
									x_ratio *= 5.0f;
									alpha = x_ratio;
								} else {
									x_ratio = (x_ratio - 0.2f) * 1.25f;
									alpha = 1.0f - x_ratio;
								}
							}
							plug_col.a = col.a * alpha;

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
							// The base position added here is taken off again after the billboard
							// axes are built, so SetVtxPos receives the scaled, rotated offset
							// relative to that position.
							matrix.GetRotate( out tmp_pos, ref tmp_pos );
							tmp_pos.x = tmp_pos.x + base_pos.x;
							tmp_pos.y = tmp_pos.y + base_pos.y;
							tmp_pos.z = tmp_pos.z + base_pos.z;
							base.Rot2VecBB( out bb_vec0, out bb_vec1, ref rot );
							tmp_pos.x = tmp_pos.x - base_pos.x;
							tmp_pos.y = tmp_pos.y - base_pos.y;
							tmp_pos.z = tmp_pos.z - base_pos.z;
							// The axis vectors carry the particle's size times the base scale, so
							// a scaled base changes the quad size as well as the spread.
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
		/// One block holds 16 slots sharing a 64-vertex range from idx_top. use_count is the number
		/// of live slots and drives the early exit in UpdateParticle.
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
		/// The block count must stay in step with InitMesh's 48, the search count of 48 and the
		/// wrap at 3.
		/// </summary>
		private Block[]				m_blocks = new Block[ 3 ];
	}
}
