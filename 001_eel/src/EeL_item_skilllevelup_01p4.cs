/*
 * Spawns billboard particles into one block of 16 slots and rebuilds their quad vertices on each
 * update. Update calls UpdatePtcl, which runs down an emission timer while the plug is enabled and
 * CanEmit allows, with one emission per 200 frames. Each emission claims a free slot, and then
 * UpdateBuffer ages every live particle, retires it after 150 frames and writes its position, size
 * and color into the shared vertex and color arrays. A slot is free when its frame is
 * float.MaxValue, and use_count and m_active_num are kept in step with that marker. Init must run
 * before the first update to build the mesh and the block.
 */
using UnityEngine;
using rhyme;

namespace eel
{
internal class EeL_item_skilllevelup_01p4 : rymFXParticle2Base
{
	private class Ptcl
	{
		public Vector3	pos;				// ワーク
		public Vector3	init_pos;
		/// <summary>
		/// float.MaxValue marks a free slot; a negative value is an emission overshoot not yet
		/// applied, and other values are age in frames.
		/// </summary>
		public float	frame = float.MaxValue;
	}

	private class Block
	{
		public int	use_count = 0;
		/// <summary>
		/// Each particle uses four vertices, so slot i writes from idx_top + i*4.
		/// </summary>
		public int	idx_top;
		public Ptcl[]	ptcls = new Ptcl[16];

		public Block( int idx )
		{
			idx_top = idx;
			for ( int i = 0; i < 16; i++ )
			{
				ptcls[i] = new Ptcl();
			}
		}
	}

	Block[]		m_blocks = new Block[1];

	public EeL_item_skilllevelup_01p4() : base( 5 )
	{
	}

	override public void Init()
	{
		m_max_ptcl_num = 1;

		Vector2[] uvs = new Vector2[4];
		{
			uvs[0].x = 0.75f;
			uvs[0].y = 0f;
			uvs[1].x = 1f;
			uvs[1].y = 0f;
			uvs[2].x = 0.75f;
			uvs[2].y = 0.25f;
			uvs[3].x = 1f;
			uvs[3].y = 0.25f;
		}
		InitMesh( 1*4*4, new Color(1f,1f,1f,1f)*m_plug.real_color, uvs );

		for ( int i = 0; i < 1; i++ )
		{
			m_blocks[i] = new Block( i*64 );
		}
	}

	override public void Update( Camera camera, float elapsed_frame )
	{
		UpdatePtcl( elapsed_frame, m_fx.GetCurFrame(), true );
		m_mesh.vertices = m_verts; // UpdatePtcl で (EeL_item_skilllevelup_01p4 は共有)m_verts が作られる前に Mesh に登録するための対処
	}

	private void UpdatePtcl( float elapsed_frame, float cur_frame, bool enable_skip )
	{
		float	lcl_frame = cur_frame - m_plug.start;
		
		bool	enable = m_plug.IsEnable( cur_frame );
		if ( enable && CanEmit() )
		{
			m_emit_frame -= elapsed_frame;
			if ( m_emit_frame <= 0f )
			{
				Vector3	p0 = m_plug.transform.position;

				float frame, t;
				float dt;

				while ( m_emit_frame <= 0f )
				{
					frame = lcl_frame;
					t = frame / m_plug.frame_num;

					// dt is how far the timer went past zero, so how many frames ago the particle
					// should have been born; e.g. a timer of -30 gives dt 30.
					dt = -m_emit_frame;

					// With an overshoot over 150 frames the particle would already be past its
					// lifetime, so none is spawned, but the timer still advances.
					if ( dt <= 150 )
					{
						Ptcl	ptcl = null;

						int		x = m_find_x;
						int		y = m_find_y;

						// Scans from the slot after the last one claimed and wraps to slot 0;
						// setting i to 99 ends the outer loop once a slot is found.
						for ( int i = 0; i < 16; i++ )
						{
							Block	blk = m_blocks[y];
							while ( x < 16 )
							{
								if ( blk.ptcls[x].frame == float.MaxValue )
								{
									ptcl = blk.ptcls[x];

									blk.use_count++;
									m_active_num++;
									

									m_find_x = x+1;
									m_find_y = y;

									i = 99;
									break;
								}

								x++;
							}

							x = 0;
							y++;
							if ( y >= 1 )
							{
								y = 0;
							}
						}

						m_find_x = x;
						m_find_y = y;
						
						// When every slot is busy, this emission is dropped and the timer moves on
						// by one interval.
						if ( ptcl == null )
						{
							m_emit_frame += 200f;
							continue;
						}

						// Stored as a negative so UpdateBuffer applies the overshoot as the first
						// age step instead of elapsed_frame.
						ptcl.frame = -dt;
						ptcl.init_pos = p0;

						{
							ptcl.pos.x = 0;
							ptcl.pos.y = 0;
							ptcl.pos.z = 0;
						}
					}
					m_emit_frame += 200f;
				}
			}
		}

		UpdateBuffer( elapsed_frame );
	}

	private void UpdateBuffer( float elapsed_frame )
	{
		Vector3		trs_pos;
		Quaternion	trs_rot;
		Vector3		trs_scl;
		rymMatrix3x3	trs_mat;
		Vector3		pos;
		Vector3		vi;
		Vector3		vj;

		bool	use_trs = GetTRS( out	trs_pos,
										out	trs_rot,
										out	trs_scl,
										out	trs_mat,
										out	pos,
										out	vi,
										out	vj );

		bool	update_particle = elapsed_frame > 0;
/*
** col_scale
*/
		Color	col0 = m_plug.real_color;
		Color	col = new Color();
		m_update_color = true;
		col.r = col0.r;
		col.g = col0.g;
		col.b = col0.b;

		bool	need_update_color = m_plug.update_color || m_update_color;

		Vector3	vecx = new Vector3( 1f, 0, 0 );
		Vector3	vecy = new Vector3( 0, 1f, 0 );
		Vector3	scl = new Vector3( 1f, 1f, 1f );

		Vector2[]	uvs = m_uvs;
		Color[]		cols = m_colors;

		foreach ( Block	blk in m_blocks )
		{
			if ( blk == null )
			{
				break;
			}
			if ( blk.use_count == 0 )
			{
				continue;
			}
			int		n = blk.use_count;
			// n counts down from use_count, so the loop stops as soon as every live particle in
			// the block is handled.
			for ( int i = 15; i >= 0; i-- )
			{
				Ptcl	ptcl = blk.ptcls[i];

				if ( ptcl.frame != float.MaxValue )
				{
					int		vtx = blk.idx_top + ( i << 2 );	// *4

					float	scale;

					if ( update_particle )
					{
						float	elapsed;

						if ( ptcl.frame >= 0f )
						{
							elapsed = elapsed_frame;
							ptcl.frame += elapsed;
						}
						else
						{
							// A pending overshoot becomes the age, e.g. -30 turns into 30 on the
							// first update.
							elapsed = -ptcl.frame;
							ptcl.frame = elapsed;
						}
						
						// Past 150 frames the quad is cleared and the slot is returned to the free
						// pool.
						if ( ptcl.frame > 150f )
						{
							ClearVtx( vtx );

							ptcl.frame = float.MaxValue;
							blk.use_count--;
							m_active_num--;
							
							if ( --n == 0 )
							{
								break;
							}
							continue;
						}
						float		scale2 = ptcl.frame;
						// Normalized age of frame/150, going from 0 at birth to 1 at expiry.
						scale = scale2*0.006666666666666666666666666666667f;
					}
					else
					{
						float		scale2 = ptcl.frame;
						scale = scale2*0.006666666666666666666666666666667f;
					}

					vi = vecx;
					vj = vecy;

					float	scl_x;
					float	scl_y;
					float	add_alpha;

					float	t = scale;
// In the first tenth of life the quad shrinks from 20 times to 1 times its 64-unit base; e.g.
// scale 0.05 gives t 0.5 and a factor of 10.5.
if ( t < 0.1f )
{
	t *= 10f;

	scl_x = 20f + ( 1f - 20f )*t;
	scl_y = 20f + ( 1f - 20f )*t;

	add_alpha = 1f - t;
}
else
{
	t = ( t - 0.1f )*( 1/0.9f );

	scl_x = 1f;
	scl_y = 1f;

	add_alpha = 0f;
}
					scl.x = 64f*scl_x;
					scl.y = 64f*scl_y;

					float	scl_alpha;

					t = scale;
// Alpha rises linearly over the first tenth of life, then holds at the plug color's alpha.
if ( t < 0.1f )
{
	t *= 10f;

	scl_alpha = t;
}
else
{
	t = ( t - 0.1f )*( 1/0.9f );

	scl_alpha = 1f;
}
					col.a = col0.a*scl_alpha;

					if ( use_trs )
					{
						pos.x = ptcl.pos.x*trs_scl.x;
						pos.y = ptcl.pos.y*trs_scl.y;
						pos.z = ptcl.pos.z*trs_scl.z;
					}
					else
					{
						pos = ptcl.pos;
					}

					trs_mat.GetRotate( out pos, ref	pos );

					Rot2Vec( ref vi, ref vj, ref trs_mat );
						
					pos.x = pos.x + trs_pos.x;
					pos.y = pos.y + trs_pos.y;
					pos.z = pos.z + trs_pos.z;

					pos.x = pos.x - trs_pos.x;
					pos.y = pos.y - trs_pos.y;
					pos.z = pos.z - trs_pos.z;

					float	pcl_x = scl.x*trs_scl.x;
					float	pcl_y = scl.y*trs_scl.y;

					vi.x = vi.x*pcl_x;
					vi.y = vi.y*pcl_x;
					vi.z = vi.z*pcl_x;
					vj.x = vj.x*pcl_y;
					vj.y = vj.y*pcl_y;
					vj.z = vj.z*pcl_y;

					SetVtxPos( vtx, ref pos, ref vi, ref vj );

					if ( need_update_color )
					{
						SetVtxColor( cols, vtx, ref col );
					}
					else
					{
						SetVtxAlpha( cols, vtx, ref col );
					}

					if ( --n == 0 )
					{
						break;
					}
				}
			}
		}
	}
}

} // namespace eel
