/*
 * Builds a short-lived particle effect of camera-facing quads that pulse in red and green. Update
 * calls the three-argument _update, which counts down an emission timer and claims free slots from
 * m_blocks once every 8 frames. That method then calls the one-argument _update, which ages each
 * live particle, retires it after 12 frames, and writes its quad position, UV and color into the
 * shared vertex arrays. Update copies the vertex and UV arrays into the mesh only after both
 * passes have finished.
 */
using System.Runtime;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using UnityEngine;
using System.Security.Cryptography;
using rhyme;

namespace eel
{
	class EeL_btl_skill_atkup_01p8 : rymFXParticle2Base
	{
		public EeL_btl_skill_atkup_01p8() : base(8) {}

		/// <summary>
		/// One particle slot. A frame of float.MaxValue marks the slot as free, and a negative
		/// frame marks a particle that was just emitted and whose age has not yet been set.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float  frame = float.MaxValue;
			public float  scale_x;
			public float  scale_y;
			public uint   unique;
		}

		/// <summary>
		/// Fixed pool of 16 slots. idx_top is the block's first vertex, and slot p owns the four
		/// vertices starting at idx_top + p*4.
		/// </summary>
		class Block
		{
			public int use_count = 0;
			public int idx_top = 0;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block( int idx )
			{
				idx_top = idx;
				for( int i = 0; i < 16; i++ )
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
		/// <summary>
		/// There is only one block, so the slot search always wraps back to block 0.
		/// </summary>
		Block[] m_blocks = new Block[1];

		public override void Init()
		{
			m_max_ptcl_num = 1;
			Vector2[] uvs = { default(Vector2), default(Vector2), default(Vector2), default(Vector2) };
			// The base tint is yellow (1,1,0,1) multiplied by the plug's real_color.
			InitMesh( 16, new Color(1.000000f,1.000000f,0.000000f,1.000000f)*m_plug.real_color, uvs );
			for( int i = 0; i < 1; i++ )
			{
				// Block i starts at vertex i*64, which is 16 slots times 4 vertices.
				m_blocks[i] = new Block( i*64 );
			}
		}

		public override void Update( Camera camera, float elapsed_frame )
		{
			// Emission and aging run before the arrays are copied, so the mesh receives this
			// frame's quads.
			_update( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv       = m_uvs;
		}

		void _update( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float   local_frame = cur_frame - m_plug.start;
			bool    enable = m_plug.IsEnable( cur_frame );
			if( enable && CanEmit() )
			{
				// m_emit_frame is the time left until the next emission. Once it reaches zero or
				// less, each loop pass emits one particle and pushes the timer 8 frames later.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.000000f )
				{
					Vector3  emit_pos = m_plug.transform.position;
					for( ; m_emit_frame <= 0.000000f ; m_emit_frame += 8.000000f )
					{
						float emit_frame = local_frame;
						float norm_frame;
						norm_frame = emit_frame/m_plug.frame_num;
						// cur_emit_frame is how many frames late this emission is, and an emission
						// more than 12 frames late is skipped. Example: a timer of 3 with elapsed
						// 20 gives -17, which is skipped; the next passes give -9 and -1, which
						// are emitted at ages 9 and 1; the timer then reaches 7 and the loop ends.
						float cur_emit_frame = -m_emit_frame;
						if( cur_emit_frame <= 12.000000f )
						{
							Ptcl  new_ptcl = null;
							int   p = m_find_x;
							int   block_idx = m_find_y;
							// Scans at most 16 slots, starting at the search cursor and wrapping
							// across blocks. Setting n to 0 on a hit ends both loops.
							int   n = 16;
							while( n > 0 )
							{
								Block  block = m_blocks[block_idx];
								while( p < 16 )
								{
									if( block.ptcls[p].frame == float.MaxValue )
									{
										new_ptcl = block.ptcls[p];
										block.use_count++;
										m_active_num++;
										m_find_x = p + 1;
										m_find_y = block_idx;
										n = 0;
										break;
									}
									p++;
									n--;
								}
								p = 0;
								if( ++block_idx >= 1 )
								{
									block_idx = 0;
								}
							}
							// The scan's end point becomes the starting point of the next search.
							m_find_x = p;
							m_find_y = block_idx;
							// If every slot is taken, new_ptcl stays null and this emission is
							// dropped.
							if( new_ptcl != null )
							{
								// The frame is stored negated so the aging pass can recognise a
								// fresh particle and set its age to the frames it is overdue.
								new_ptcl.frame = -cur_emit_frame;
								new_ptcl.init_pos = emit_pos;
								float base_scale;
								{
									new_ptcl.pos.x = new_ptcl.pos.y = new_ptcl.pos.z = 0.000000f;
								}
								// The same random offset r0 is added to both sizes, so width
								// 0.75+r0 and height 1+r0 grow or shrink together.
								float  r0 = m_rand.GetFloatSymmetry(0.250000f);
								{
									base_scale = 0.750000f + r0;
								}
								float  r;
								r = 1.000000f + r0;
								new_ptcl.scale_x = base_scale;
								new_ptcl.scale_y = r;
								// Random bits. Bits 16 and 17 later decide whether the quad's U
								// and V are mirrored.
								new_ptcl.unique = m_rand.GetUIntMax();
							}
						}
					}
				}
			}
			_update( elapsed_frame );
		}

		/// <summary>
		/// Aging and drawing pass. When elapsed_frame is 0 or less, particles are redrawn at their
		/// current age without aging or retiring.
		/// </summary>
		void _update( float elapsed_frame )
		{
			Vector3    emit_pos, emit_scale, p0, mtx0, mtx1;
			Quaternion cam_rot;
			rymMatrix3x3  rot;
			bool    is_emited = GetTRS( out emit_pos, out cam_rot, out emit_scale, out rot, out p0, out mtx0, out mtx1 );
			bool    update_param = (elapsed_frame > 0.000000f);
			Vector2    uv_min, uv_max, uv0, uv1;
			{
				uv_min.x = 0.000000f;
				uv_min.y = 0.000000f;
				uv_max.x = 1.000000f;
				uv_max.y = 1.000000f;
				uv0.x = default(float);
				uv0.y = default(float);
				uv1.x = default(float);
				uv1.y = default(float);
			}
			Color  color, col;
			{
				color = m_plug.real_color;
				col.r = default(float);
				col.g = default(float);
				col.a = color.a;
			}
			m_update_color = true;
			col.b = 0.000000f;
			Vector3   cam_up, cam_right;
			// Multiplying by the identity quaternion (0,0,0,1) leaves the camera rotation
			// unchanged. Its right and up vectors become the quad axes, so each quad faces the
			// camera.
			Quaternion cam_rot_inv = rymFXObject._cam_rot*new Quaternion( 0.000000f, 0.000000f, 0.000000f, 1.000000f );
			Rot2Vec( out cam_right, out cam_up, ref cam_rot_inv );
			Vector3   pscale = new Vector3( 1.000000f, 1.000000f, 1.000000f );
			Vector2[] uvs = m_uvs;
			Color[]   cols = m_colors;
			foreach( Block block in m_blocks )
			{
				if( block == null )
				{
					break;
				}
				if( block.use_count <= 0 )
				{
					continue;
				}
				// n counts the live particles still to visit, so the slot loop stops once the last
				// live particle in the block is handled.
				int n = block.use_count;
				for( int p = 15 ; p >= 0 ; p-- )
				{
					var  ptcl = block.ptcls[p];
					if( ptcl.frame == float.MaxValue )
					{
						continue;
					}
					int  idx = block.idx_top + (p<<2);
					float frame, e;
					float tf, frame_var;
					if( update_param )
					{
						if( ptcl.frame >= 0.000000f )
						{
							tf = elapsed_frame;
							ptcl.frame += tf;
						}
						else
						{
							// A negative frame means a newly emitted particle. Its age becomes the
							// overdue frames recorded at emission.
							tf = -ptcl.frame;
							ptcl.frame = tf;
						}
						// Past 12 frames the quad is cleared, the slot is freed and both counters
						// are decremented.
						if( ptcl.frame > 12.000000f )
						{
							ClearVtx( idx );
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if( --n == 0 )
							{
								break;
							}
							continue;
						}
						e = ptcl.frame;
						frame_var = e;
						// 0.083333 is about 1/12, which normalizes age to 0..1 across the 12-frame
						// life.
						frame = frame_var*0.083333f;
					}
					else
					{
						e = ptcl.frame;
						frame_var = e;
						frame = frame_var*0.083333f;
					}
					mtx0 = cam_right;
					mtx1 = cam_up;
					pscale.x = ptcl.scale_x;
					pscale.y = ptcl.scale_y;
					float  v0, v1, itvar;
					// Piecewise-linear color curve. By t=0.2 the red scale v0 rises from 0 to
					// 0.502935 and the green scale v1 from 0 to 0.252446. By t=0.5 red falls to
					// 0.252446 and green to 0, and red reaches 0 at t=1. Example: t=0.1 gives
					// itvar 0.5, v0 about 0.2515 and v1 about 0.1262.
					float  t0 = frame;
					if( t0 < 0.200000f )
					{
						itvar = t0*5.000000f;
						v0 = 0.502935f*itvar;
						v1 = 0.252446f*itvar;
					}
					else if( t0 < 0.500000f )
					{
						itvar = (t0-0.200000f)*3.333333f;
						v0 = 0.502935f + ( -0.250489f)*itvar;
						v1 = 0.252446f + (-0.252446f)*itvar;
					}
					else
					{
						itvar = (t0-0.500000f)*2.000000f;
						v0 = 0.252446f + (-0.252446f)*itvar;
						v1 = 0.000000f;
					}
					col.r = color.r*v0;
					col.g = color.g*v1;
					// With bit 16 clear, U runs from 1 to 0 and mirrors the texture horizontally.
					// Bit 17 does the same for V.
					if( (ptcl.unique&65536u) == 0 )
					{
						uv0.x = uv_max.x;
						uv1.x = uv_min.x;
					}
					else
					{
						uv0.x = uv_min.x;
						uv1.x = uv_max.x;
					}
					if( (ptcl.unique&131072u) == 0 )
					{
						uv0.y = uv_max.y;
						uv1.y = uv_min.y;
					}
					else
					{
						uv0.y = uv_min.y;
						uv1.y = uv_max.y;
					}
					if( is_emited )
					{
						// pos is zeroed at emission and never moved in this effect, so only the
						// emitter scale and rotation act on a zero offset.
						p0.x = ptcl.pos.x*emit_scale.x;
						p0.y = ptcl.pos.y*emit_scale.y;
						p0.z = ptcl.pos.z*emit_scale.z;
					}
					else
					{
						p0 = ptcl.pos;
					}
					rot.GetRotate( out p0, ref p0 );
					p0.x += emit_pos.x;
					p0.y += emit_pos.y;
					p0.z += emit_pos.z;
					p0.x -= emit_pos.x;
					p0.y -= emit_pos.y;
					p0.z -= emit_pos.z;
					float  sx, sy;
					// The quad axes are the camera axes scaled by particle size times emitter
					// scale.
					sx = pscale.x*emit_scale.x;
					sy = pscale.y*emit_scale.y;
					mtx0.x = mtx0.x*sx;
					mtx0.y = mtx0.y*sx;
					mtx0.z = mtx0.z*sx;
					mtx1.x = mtx1.x*sy;
					mtx1.y = mtx1.y*sy;
					mtx1.z = mtx1.z*sy;
					SetVtxPos( idx, ref p0, ref mtx0, ref mtx1 );
					rymFXParticle2Base.SetVtxUV( uvs, idx, ref uv0, ref uv1 );
					rymFXParticle2Base.SetVtxColor( cols, idx, ref col );
					if( --n == 0 )
					{
						break;
					}
				}
			}
		}
	}
}
