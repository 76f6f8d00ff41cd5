/*
 * Runs a pool of 16 particle quads. While the plug is enabled and CanEmit allows, ProcPtcl spawns
 * one particle every 60 frames; UpdatePtcl then ages every live particle, frees it after 60
 * frames, and rewrites its vertices, scrolled UVs and optional color. Update calls ProcPtcl first
 * and then copies the shared m_verts and m_uvs arrays into the mesh, so they hold this frame's
 * data. Each particle's frame field is its state: float.MaxValue is a free slot, a negative value
 * is a newly spawned particle carrying its catch-up age, and a non-negative value is its age in
 * frames.
 */
namespace eel
{
internal class EeL_btl_hpbox_02p0 : rhyme.rymFXParticle2Base {
	/// <summary>
	/// Pooled particle record; ProcPtcl zeroes pos at spawn, and UpdatePtcl scales and rotates it
	/// to get the quad's centre.
	/// </summary>
	private class Ptcl {
		public UnityEngine.Vector3		pos;
		public UnityEngine.Vector3		init_pos;
		/// <summary>
		/// Exactly float.MaxValue means the slot is free; both the spawner and the updater test for
		/// this value.
		/// </summary>
		public float					frame = float.MaxValue;
	}
	/// <summary>
	/// Group of 16 particle slots; use_count is the number of live ones and lets UpdatePtcl stop
	/// early, and idx_top is the first vertex index of slot 0.
	/// </summary>
	private class Block {
		public int	use_count;
		public int	idx_top;
		public                 	Ptcl[]     	ptcls		= new Ptcl[16];
		public Block( int idx ) {
			// Each slot owns 4 consecutive vertices, so a block spans 64 and block b starts at
			// vertex b*64.
			idx_top = idx;
			for( int i=0; i<16; ++i ) {
				ptcls[i] = new Ptcl();
			}
		}
	}

	public EeL_btl_hpbox_02p0() : base( 0 ) {
	}

	public override void		Init() {
		m_max_ptcl_num = 1;

		// These four UVs all start at zero; UpdatePtcl writes the real scrolled UVs for each live
		// quad on every update.
		UnityEngine.Vector2[]	uvs = new UnityEngine.Vector2[]{
			new UnityEngine.Vector2( 0.000f, 0.000f ),
			new UnityEngine.Vector2( 0.000f, 0.000f ),
			new UnityEngine.Vector2( 0.000f, 0.000f ),
			new UnityEngine.Vector2( 0.000f, 0.000f ),
		};

		SetTwoColors( new UnityEngine.Color(  1.000f, 0.127202f, 0.000f,  0.000f ), 0.000f, 4.000f );

		InitMesh( 16, new UnityEngine.Color(  1.000f, 0.252446f, 0.064579f,  1.000f ) * m_plug.real_color, uvs );

		// m_blocks has a single element, so this builds one block starting at vertex 0.
		for( int b=0; b<m_blocks.Length; ++b ) {
			m_blocks[b] = new Block( b * 64 );
		}
	}

	public override void		Update( UnityEngine.Camera camera, float elapsed_frame )
	{
		// Spawning and rewriting happen before the copy below, so the mesh receives the current
		// arrays.
		ProcPtcl( elapsed_frame, m_fx.GetCurFrame(), true );


		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	private void		ProcPtcl( float elapsed_frame, float cur_frame, bool enable_skip )
	{
		float	frame = cur_frame - m_plug.start;

		bool	is_enable = m_plug.IsEnable( cur_frame );

		if ( is_enable && CanEmit() )
		{
			// m_emit_frame counts down to the next spawn. Looping while it is at or below 0, and
			// adding the 60-frame interval back each pass, lets one long step spawn several
			// particles. Example: 5 minus a step of 10 gives -5, one particle spawns, and 55
			// remains.
			m_emit_frame -= elapsed_frame;

			if ( m_emit_frame <= 0 )
			{
				UnityEngine.Vector3	wpos = m_plug.transform.position;

				for ( ; m_emit_frame <= 0.0f; m_emit_frame += 60 ) {
					float	abs_frame = frame;
					float	t         = abs_frame / m_plug.frame_num;

					// How many frames late this spawn is, which becomes its starting age. A spawn
					// more than 60 frames late would already be past its lifetime, so it is
					// skipped.
					float	ptcl_frame = -m_emit_frame;

					if ( ptcl_frame <= 60 ) {
						Ptcl	ptcl = null;

						int		find_x = m_find_x;
						int		find_y = m_find_y;
						int		find_max = 16;
						// Scans from the saved cursor for a slot whose frame is float.MaxValue and
						// claims the first one found, counting it in both the block's use_count
						// and m_active_num. Because there is one block, find_y always wraps back
						// to 0.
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

						// With no free slot the spawn is dropped, but the for loop's increment
						// still advances m_emit_frame.
						if ( ptcl == null ) {
							continue;
						}

						// Stored negated so UpdatePtcl can tell a fresh particle from an aging
						// one; 5 frames late becomes -5, which UpdatePtcl turns into age 5.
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
		// GetTRS supplies offset, scale and the rotation matrix; the vx and vy it returns are
		// replaced below by fixed quad axes.
		bool	is_scaled = GetTRS( out offset, out rot, out scale, out mtx, out wpos, out vx, out vy );

		// A zero or negative step leaves every age unchanged, and the quads are just redrawn at
		// their current age.
		bool	is_update = (elapsed_frame > 0);

		// Corners of a thin horizontal strip of the texture (v 0.59 to 0.60), before the age-based
		// horizontal scroll is added.
		UnityEngine.Vector2	uv0 = new UnityEngine.Vector2( 0.0f, 0.59f );
		UnityEngine.Vector2	uv1 = new UnityEngine.Vector2( 1.0f, 0.60f );
		UnityEngine.Vector2	uvt = new UnityEngine.Vector2();
		UnityEngine.Vector2	uvb = new UnityEngine.Vector2();

		// The plug's color is multiplied by the same per-channel factors as the InitMesh base
		// color, and it is written only when either update-color flag is set.
		UnityEngine.Color	color0 = new UnityEngine.Color(  m_plug.real_color.r,  m_plug.real_color.g*0.252446f,  m_plug.real_color.b*0.064579f,  m_plug.real_color.a );
		bool	is_update_color = m_plug.update_color || m_update_color;

		// Quad axis vectors of 85 by 16 local units, scaled and rotated once, then shared by every
		// particle.
		UnityEngine.Vector3	align_vx = new UnityEngine.Vector3(  85.0f, 00.0f, 00.0f );
		UnityEngine.Vector3	align_vy = new UnityEngine.Vector3(  00.0f, 16.0f, 00.0f );

		align_vx *= scale.x;
		align_vy *= scale.y;
		mtx.GetRotate( out align_vx, ref align_vx );
		mtx.GetRotate( out align_vy, ref align_vy );


		vx = align_vx;
		vy = align_vy;

		UnityEngine.Vector2[]	uvs = m_uvs;
		UnityEngine.Color[]		colors = m_colors;

		// Blocks are visited in order, and the walk ends at the first unallocated one.
		foreach ( Block block in m_blocks ) {
			if ( block == null )
				break;

			if ( block.use_count > 0 ) {
				int		count = block.use_count;
				// count starts at use_count, so the slot loop can end as soon as every live
				// particle has been visited.
				for ( int i=15; i>=0; --i ) {
					Ptcl ptcl = block.ptcls[i];
					if ( ptcl.frame == float.MaxValue )
						continue;

					// Slot i's quad starts at vertex idx_top + 4i; for example, slot 5 of block 0
					// uses vertices 20 to 23.
					int		vtx = block.idx_top + (i << 2);

					float	frame;
					float	time;

					// elapsed frameがマイナスの時は考えない
					if ( is_update ) {
						// An aging particle advances by the step, while a fresh one takes its
						// stored catch-up age instead of being advanced.
						if ( ptcl.frame >= 0 ) {
							frame = elapsed_frame;
							ptcl.frame += frame;

						} else {
							frame      = -ptcl.frame;
							ptcl.frame =  frame;
						}

						// Lifetime is 60 frames: the quad is cleared, the slot is marked free, and
						// both live counters drop by one.
						if ( ptcl.frame > 60.000f ) {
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
						frame = time * 0.016667f;

					} else {
						// t : 0 -> 1
						time  = ptcl.frame;
						frame = time * 0.016667f;
					}

					// At this point frame holds the age times 0.016667, roughly age/60, running
					// from 0 at spawn to about 1 at expiry.
					uvt.x	= uv0.x;
					uvb.x	= uv1.x;
					uvt.y	= uv0.y;
					uvb.y	= uv1.y;
					{
						float				x;
						float				u = frame;
						// The strip scrolls two texture widths over the lifetime; at age 30, u is
						// about 0.5, so both u coordinates shift by about 1.0.
						x = 2.000f*u;
						uvt.x = uvt.x + x;
						uvb.x = uvb.x + x;
					}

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

					// The quad is built from its centre and the shared axes, its UVs are written
					// with the Rot270 layout, and its color is written only if requested.
					SetVtxPos( vtx, ref  wpos, ref  vx, ref  vy );
					rhyme.rymFXParticle2Base.SetVtxUVRot270( uvs, vtx, ref  uvt, ref  uvb );
					if ( is_update_color ) {
						rhyme.rymFXParticle2Base.SetVtxColor( colors, vtx, ref  color0 );
					}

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
