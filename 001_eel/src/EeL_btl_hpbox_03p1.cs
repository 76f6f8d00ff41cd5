/*
 * Runs a pool of 16 particle quads that spawn every 30 frames while the plug is enabled and
 * CanEmit allows, and live for 30 frames. ProcPtcl claims free slots and assigns a catch-up age;
 * UpdatePtcl ages the particles, frees expired ones, and writes vertices plus a color that moves
 * from red toward blue over the lifetime. UVs are set only in Init, so Update copies just the
 * vertices into the mesh. A particle's frame is float.MaxValue when its slot is free, negative
 * when newly spawned, and its age otherwise.
 */
namespace eel
{
internal class EeL_btl_hpbox_03p1 : rhyme.rymFXParticle2Base {
	private class Ptcl {
		public UnityEngine.Vector3		pos;
		public UnityEngine.Vector3		init_pos;
		public float					frame = float.MaxValue;
	}
	private class Block {
		public int	use_count;
		public int	idx_top;
		public                 	Ptcl[]     	ptcls		= new Ptcl[16];
		public Block( int idx ) {
			idx_top = idx;
			for( int i=0; i<16; ++i ) {
				ptcls[i] = new Ptcl();
			}
		}
	}

	/// <summary>
	/// Passes 1 to the base, the index at which EeL_btl_hpbox_03.O creates this object.
	/// </summary>
	public EeL_btl_hpbox_03p1() : base( 1 ) {
	}

	public override void		Init() {
		m_max_ptcl_num = 1;

		// Fixed UVs for the band v 0.625 to 1.0 across the full width.
		UnityEngine.Vector2[]	uvs = new UnityEngine.Vector2[]{
			new UnityEngine.Vector2( 0.000f,  0.625f ),
			new UnityEngine.Vector2( 1.000f,  0.625f ),
			new UnityEngine.Vector2( 0.000f,  1.000f ),
			new UnityEngine.Vector2( 1.000f,  1.000f ),
		};

		SetTwoColors( new UnityEngine.Color(  0.252446f, 0.127202f, 1.000f,  0.000f ), 1.000f, 4.000f );

		// Base color is magenta scaled by the plug's color; UpdatePtcl overwrites each live quad's
		// color.
		InitMesh( 16, new UnityEngine.Color(  1.000f, 0.000f, 1.000f,  1.000f ) * m_plug.real_color, uvs );

		for( int b=0; b<m_blocks.Length; ++b ) {
			m_blocks[b] = new Block( b * 64 );
		}
	}

	public override void		Update( UnityEngine.Camera camera, float elapsed_frame )
	{
		ProcPtcl( elapsed_frame, m_fx.GetCurFrame(), true );


		m_mesh.vertices = m_verts;
	}

	private void		ProcPtcl( float elapsed_frame, float cur_frame, bool enable_skip )
	{
		float	frame = cur_frame - m_plug.start;

		bool	is_enable = m_plug.IsEnable( cur_frame );

		if ( is_enable && CanEmit() )
		{
			m_emit_frame -= elapsed_frame;

			if ( m_emit_frame <= 0 )
			{
				UnityEngine.Vector3	wpos = m_plug.transform.position;

				// One spawn per 30 frames owed; a negative countdown after a long step yields
				// several passes.
				for ( ; m_emit_frame <= 0.0f; m_emit_frame += 30 ) {
					float	abs_frame = frame;
					float	t         = abs_frame / m_plug.frame_num;

					// Lateness is the starting age, and anything over 30 frames late is skipped as
					// already expired.
					float	ptcl_frame = -m_emit_frame;

					if ( ptcl_frame <= 30 ) {
						Ptcl	ptcl = null;

						int		find_x = m_find_x;
						int		find_y = m_find_y;
						int		find_max = 16;
						// Takes the first slot whose frame is float.MaxValue and counts it in
						// use_count and m_active_num; find_y always wraps to 0 with a single
						// block.
						while ( find_max > 0 ) {
							Block	block = m_blocks[find_y];
							for( ; find_x<16; ++find_x, --find_max ) {
								if ( block.ptcls[find_x].frame == float.MaxValue ) {
									ptcl = block.ptcls[find_x];
									block.use_count++;
									m_active_num++;
									m_find_x = find_x + 1;
									m_find_y = find_y;
									find_max = 0;
									break;
								}
							}
							find_x = 0;
							if ( ++find_y >= 1 ) {
								find_y = 0;
							}
						}

						m_find_x = find_x;
						m_find_y = find_y;

						// The spawn is dropped when the pool is full, while the interval still
						// advances.
						if ( ptcl == null ) {
							continue;
						}

						// The negative mark makes UpdatePtcl use this as the age on the next pass.
						ptcl.frame = -ptcl_frame;
						ptcl.init_pos = wpos;

						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
					}
				}
			}
		}

		UpdatePtcl( elapsed_frame );
	}

	private void		UpdatePtcl( float elapsed_frame )
	{
		UnityEngine.Vector3	offset;
		UnityEngine.Vector3	scale;
		UnityEngine.Vector3	wpos;
		UnityEngine.Vector3	vx;
		UnityEngine.Vector3	vy;

		UnityEngine.Quaternion	rot;
		rhyme.rymMatrix3x3	mtx;
		bool	is_scaled = GetTRS( out offset, out rot, out scale, out mtx, out wpos, out vx, out vy );

		// A zero or negative step leaves ages as they are and only redraws.
		bool	is_update = (elapsed_frame > 0);

		UnityEngine.Color	color0 = m_plug.real_color;
		UnityEngine.Color	c = new UnityEngine.Color();

		// Color is rewritten every update; green stays 0, alpha follows the plug, and red and blue
		// are set per particle.
		m_update_color = true;
			c.g = 0.0f;
			c.a = color0.a;

		// 98 by 32.5 local-unit axes, scaled and rotated once for all quads.
		UnityEngine.Vector3	align_vx = new UnityEngine.Vector3(  98.0f,  0.0f,  0.0f );
		UnityEngine.Vector3	align_vy = new UnityEngine.Vector3(  00.0f, 32.5f,  0.0f );

		align_vx *= scale.x;
		align_vy *= scale.y;
		mtx.GetRotate( out align_vx, ref align_vx );
		mtx.GetRotate( out align_vy, ref align_vy );


		vx = align_vx;
		vy = align_vy;

		UnityEngine.Vector2[]	uvs = m_uvs;
		UnityEngine.Color[]		colors = m_colors;

		// The walk ends at the first unallocated block, and count stops the slot loop after the
		// last live particle.
		foreach ( Block block in m_blocks ) {
			if ( block == null )
				break;

			if ( block.use_count > 0 ) {
				int		count = block.use_count;
				for ( int i=15; i>=0; --i ) {
					Ptcl ptcl = block.ptcls[i];
					if ( ptcl.frame == float.MaxValue )
						continue;

					// Slot i's quad starts at vertex idx_top + 4i.
					int		vtx = block.idx_top + (i << 2);

					float	frame;
					float	time;

					// elapsed frameがマイナスの時は考えない
					if ( is_update ) {
						// A fresh particle adopts its catch-up age; others advance by
						// elapsed_frame.
						if ( ptcl.frame >= 0 ) {
							frame = elapsed_frame;
							ptcl.frame += frame;

						} else {
							frame      = -ptcl.frame;
							ptcl.frame =  frame;
						}

						// After 30 frames the slot is cleared and released back to the pool.
						if ( ptcl.frame > 30.000f ) {
							ClearVtx( vtx );

							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;

							// 0になったらその後はチェックしない
							if( --count == 0 ) {
								break;
							}
							continue;
						}

						time = ptcl.frame;

						// t : 0 -> 1
						frame = time * 0.033333f;

					} else {
						// t : 0 -> 1
						time  = ptcl.frame;
						frame = time * 0.033333f;
					}

					{
						// With u at about age/30, red falls from 0.252446 to 0 of the plug's red
						// while blue rises from 0 to 0.502935 of its blue; at age 15 they are
						// about 0.126223 and 0.251468.
						float				r;
						float				b;
						float				u = frame;
						r = 0.252446f + -0.252446f*u;
						b = 0.502935f*u;

						c.r = color0.r * r;
						c.b = color0.b * b;
					}

					// The position is scaled only when a scale is reported, then rotated, before
					// the quad is built around it.
					if ( is_scaled ) {
						wpos.x = ptcl.pos.x * scale.x;
						wpos.y = ptcl.pos.y * scale.y;
						wpos.z = ptcl.pos.z * scale.z;
					} else {
						wpos = ptcl.pos;
					}
					mtx.GetRotate( out wpos, ref wpos );
					wpos.x = wpos.x + offset.x;
					wpos.y = wpos.y + offset.y;
					wpos.z = wpos.z + offset.z;
					wpos.x -= offset.x;
					wpos.y -= offset.y;
					wpos.z -= offset.z;

					SetVtxPos( vtx, ref  wpos, ref  vx, ref  vy );
						rhyme.rymFXParticle2Base.SetVtxColor( colors, vtx, ref  c );

					// 0になったらその後はチェックしない
					if( --count == 0 ) {
						break;
					}
				}
			}
		}
	}

	private Block[]				m_blocks	= new Block[ 1 ];
}
}
