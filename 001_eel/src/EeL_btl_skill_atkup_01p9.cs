/*
 * Builds a burst of flipbook particles whose quads stretch along each particle's direction of
 * motion. The three-argument _update emits one particle every 2 frames. Each particle starts on a
 * sphere of radius 0.25 around the emitter with an outward speed, a random life near 24 frames,
 * and a per-frame drift vector fv0 taken from the emitter's rotated up axis. The one-argument
 * _update then ages each live particle, eases its speed down, and adds the accumulated drift. It
 * also takes the motion direction from the previous frame's position and writes a quad whose UVs
 * step through a 4x4 texture grid over its life. Update copies vertices and UVs to the mesh
 * afterwards.
 */
using System;
using System.Runtime;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using UnityEngine;
using System.Security.Cryptography;
using rhyme;

namespace eel
{
	class EeL_btl_skill_atkup_01p9 : rymFXParticle2Base
	{
		public EeL_btl_skill_atkup_01p9() : base(9) {}

		/// <summary>
		/// Particle state. A frame of float.MaxValue marks a free slot. A prev_pos.x or move_dir.x
		/// of float.MaxValue means no position or direction has been recorded yet.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float  life;
			public float  frame = float.MaxValue;
			public Vector3 speed;
			public float  scale_x;
			public float  scale_y;
			public uint   unique;
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public Vector3 fv0;
			public float  w0;
			public float  w1;
		}

		/// <summary>
		/// Pool of 16 slots, where slot p owns the four vertices from idx_top + p*4.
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
		Block[] m_blocks = new Block[1];

		/// <summary>
		/// Minimum-corner UVs of the 16 cells of a 4x4 texture grid, each cell 0.25 wide. The cells
		/// run row by row from the row at v=0.75 down to the row at v=0.
		/// </summary>
		static Vector2[] ms_uvs = 
		{
			new Vector2( 0.000000f, 0.750000f ),
			new Vector2( 0.250000f, 0.750000f ),
			new Vector2( 0.500000f, 0.750000f ),
			new Vector2( 0.750000f, 0.750000f ),
			new Vector2( 0.000000f, 0.500000f ),
			new Vector2( 0.250000f, 0.500000f ),
			new Vector2( 0.500000f, 0.500000f ),
			new Vector2( 0.750000f, 0.500000f ),
			new Vector2( 0.000000f, 0.250000f ),
			new Vector2( 0.250000f, 0.250000f ),
			new Vector2( 0.500000f, 0.250000f ),
			new Vector2( 0.750000f, 0.250000f ),
			new Vector2( 0.000000f, 0.000000f ),
			new Vector2( 0.250000f, 0.000000f ),
			new Vector2( 0.500000f, 0.000000f ),
			new Vector2( 0.750000f, 0.000000f )
		};
		public override void Init()
		{
			m_max_ptcl_num = 8;
			Vector2[] uvs = { default(Vector2), default(Vector2), default(Vector2), default(Vector2) };
			// The base tint is white multiplied by the plug's real_color.
			InitMesh( 16, new Color(1.000000f,1.000000f,1.000000f,1.000000f)*m_plug.real_color, uvs );
			for( int i = 0; i < 1; i++ )
			{
				m_blocks[i] = new Block( i*64 );
			}
		}

		public override void Update( Camera camera, float elapsed_frame )
		{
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
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.000000f )
				{
					Vector3  emit_pos = m_plug.transform.position;
					Quaternion  rot = m_plug.transform.rotation;
					rymMatrix3x3 mtx;
					mtx = new rymMatrix3x3();
					// The emitter rotation is turned into a matrix once per emission batch, and
					// every particle in the batch shares it.
					mtx.FromQuaternion( ref rot );
					Vector3   lossy;
					lossy = m_plug.transform.lossyScale;
					// A lossy scale within 0.000001 of 1 on all axes is flagged by setting lossy.x
					// to float.MaxValue. That flag later skips scaling of the drift vector.
					if( Mathf.Abs( 1.000000f-lossy.x ) < 0.000001f && Mathf.Abs( 1.000000f-lossy.y ) < 0.000001f && Mathf.Abs( 1.000000f-lossy.z ) < 0.000001f )
					{
						lossy.x = float.MaxValue;
					}
					// Each pass emits one particle and moves the timer 2 frames later, so a large
					// elapsed_frame emits several overdue particles in one call.
					for( ; m_emit_frame <= 0.000000f ; m_emit_frame += 2.000000f )
					{
						float emit_frame = local_frame;
						float norm_frame;
						norm_frame = emit_frame/m_plug.frame_num;
						float cur_emit_frame = -m_emit_frame;
						// Life is drawn before the check, so an emission is dropped only when it
						// is overdue by more than its own life.
						float  one_life = 24.000000f + m_rand.GetFloatSymmetry(8.000000f);
						if( cur_emit_frame <= one_life )
						{
							Ptcl  new_ptcl = null;
							// Scans at most 16 slots from the search cursor. If the pool is full,
							// new_ptcl stays null and the emission is lost.
							int   p = m_find_x;
							int   block_idx = m_find_y;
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
							m_find_x = p;
							m_find_y = block_idx;
							if( new_ptcl != null )
							{
								new_ptcl.life = one_life;
								// A negative frame marks the particle as fresh, and the aging pass
								// turns it into an age equal to the frames overdue.
								new_ptcl.frame = -cur_emit_frame;
								new_ptcl.init_pos = emit_pos;
								float  basescalex;
								// fv0 is the local up axis scaled to 0.004 and rotated into world
								// space. It is then scaled by the lossy scale unless that scale
								// was flagged as 1, and it acts as a per-frame acceleration.
								mtx.GetRotate( out new_ptcl.fv0, 0.000000f, 0.004000f, 0.000000f );
								if( lossy.x != float.MaxValue )
								{
									new_ptcl.fv0.x *= lossy.x;
									new_ptcl.fv0.y *= lossy.y;
									new_ptcl.fv0.z *= lossy.z;
								}
								{
									float  sinx, cosx, cx;
									float  dx;
									// sinx and cosx give the azimuth. The polar angle cx is
									// sqrt(|dx|)*pi/2, measured from 0 for non-negative dx and
									// back from pi for negative dx, so the two signs fall on
									// opposite sides of pi/2.
									rymSinCos.Get( m_rand.GetFloat(3.141592f)-1.570796f, out sinx, out cosx );
									dx = m_rand.GetFloatSymmetry();
									if( dx >= 0.000000f )
									{
										cx = rymUtil.FastSqrt(dx)*1.570796f;
									}
									else
									{
										cx = 3.141593f-rymUtil.FastSqrt(-dx)*1.570796f;
									}
									float  sin, cos;
									rymSinCos.Get( cx, out sin, out cos );
									{
										float  rad = 0.250000f;
										// Converts spherical coordinates to Cartesian with radius
										// 0.25. speed is the same vector normalized, so particles
										// move straight outward.
										new_ptcl.pos.x = rad*sinx*sin;
										new_ptcl.pos.y = rad*cosx*sin;
										new_ptcl.pos.z = rad*cos;
									}
									new_ptcl.speed = new_ptcl.pos;
									new_ptcl.speed.Normalize();
								}
								// One shared random offset r0 sets width 0.25+r0 and height 0.4+r0
								// together.
								float  r0 = m_rand.GetFloatSymmetry(0.050000f);
								{
									basescalex = 0.250000f + r0;
								}
								float  r;
								r = 0.400000f + r0;
								new_ptcl.scale_x = basescalex;
								new_ptcl.scale_y = r;
								new_ptcl.unique = m_rand.GetUIntMax();
								{
									// The speed weight starts at w0 and eases toward w1, which is
									// 0, over the life.
									new_ptcl.w0 = 0.050000f + m_rand.GetFloatSymmetry(0.025000f);
									new_ptcl.w1 = 0.000000f;
								}
								// Sentinels: the first drawn frame only records a position, and no
								// direction exists until the particle has moved.
								new_ptcl.prev_pos.x = float.MaxValue;
								new_ptcl.move_dir.x = float.MaxValue;
							}
						}
					}
				}
			}
			_update( elapsed_frame );
		}

		void _update( float elapsed_frame )
		{
			Vector3    emit_pos, emit_scale, p0, mtx0, mtx1;
			Quaternion cam_rot;
			rymMatrix3x3  rot;
			bool    is_emited = GetTRS( out emit_pos, out cam_rot, out emit_scale, out rot, out p0, out mtx0, out mtx1 );
			// When elapsed_frame is 0 or less, particles are redrawn without moving, aging or
			// retiring.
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
				// Red and alpha come straight from the plug color, while green and blue fade per
				// particle below.
				col.r = color.r;
				col.a = color.a;
			}
			m_update_color = true;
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
				int n = block.use_count;
				for( int p = 15 ; p >= 0 ; p-- )
				{
					var  ptcl = block.ptcls[p];
					if( ptcl.frame == float.MaxValue )
					{
						continue;
					}
					int  idx = block.idx_top + (p<<2);
					float t, e;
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
							tf = -ptcl.frame;
							ptcl.frame = tf;
						}
						// Past its own life the quad is cleared, the slot is freed and both
						// counters are decremented.
						if( ptcl.frame > ptcl.life )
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
						t = frame_var/ptcl.life;
						{
							float  w, f;
							float  et;
							f = t;
							// et = 2t - t² eases out from 0 at t=0 to 1 at t=1, so the weight
							// falls fastest early on. Example: w0=0.05 at t=0.5 gives et 0.75 and
							// w 0.0125.
							et = -f*(f-2.000000f);
							w = ptcl.w0 + (ptcl.w1-ptcl.w0)*et;
							// For a fresh particle, tf is its whole overdue age, so it covers that
							// distance in one step.
							tf *= w;
							ptcl.pos.x += ptcl.speed.x*tf;
							ptcl.pos.y += ptcl.speed.y*tf;
							ptcl.pos.z += ptcl.speed.z*tf;
						}
					}
					else
					{
						e = ptcl.frame;
						frame_var = e;
						t = frame_var/ptcl.life;
					}
					pscale.x = ptcl.scale_x;
					pscale.y = ptcl.scale_y;
					float  v0, v1;
					float  t0 = t;
					{
						// Green and blue scales fall linearly from 0.753425 and 0.127202 at birth
						// to 0 at the end of life.
						v0 = 0.753425f + (-0.753425f)*t0;
						v1 = 0.127202f + (-0.127202f)*t0;
					}
					col.g = color.g*v0;
					col.b = color.b*v1;
					// Sets the full-texture U range that the grid-cell step below narrows, so this
					// step must run first.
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
					{
						uint  cell;
						float max = 15.999f;
						// 15.999 keeps cell within 0..15 when t reaches 1. Example: t=0.5 gives
						// 7.9995, which is cell 7 at (0.75, 0.5).
						cell = (uint)(max*t);
						if( (ptcl.unique&65536u) == 0 )
						{
							// Unflipped U starts at 1, so uv0.x ends at cell.x+0.25 and uv1.x at
							// cell.x, which mirrors the image inside the cell. The flipped branch
							// starts from 0 and spans cell.x to cell.x+0.25.
							uv0.x -= 1.000000f-ms_uvs[cell].x;
							uv0.x += 0.250000f;
							uv1.x = uv0.x-0.250000f;
						}
						else
						{
							uv0.x += ms_uvs[cell].x;
							uv1.x = uv0.x+0.250000f;
						}
						if( (ptcl.unique&131072u) == 0 )
						{
							uv0.y -= 1.000000f-ms_uvs[cell].y;
							uv0.y += 0.250000f;
							uv1.y = uv0.y-0.250000f;
						}
						else
						{
							uv0.y += ms_uvs[cell].y;
							uv1.y = uv0.y+0.250000f;
						}
					}
					if( is_emited )
					{
						p0.x = ptcl.pos.x*emit_scale.x;
						p0.y = ptcl.pos.y*emit_scale.y;
						p0.z = ptcl.pos.z*emit_scale.z;
					}
					else
					{
						p0 = ptcl.pos;
					}
					rot.GetRotate( out p0, ref p0 );
					// Adds the emitter position captured at spawn, so the particle stays where it
					// was emitted even if the emitter moves.
					p0.x += ptcl.init_pos.x;
					p0.y += ptcl.init_pos.y;
					p0.z += ptcl.init_pos.z;
					float   ft = ptcl.frame;
					// ft*(ft+1)/2 is the sum of 1..ft, matching a velocity that grows by fv0 each
					// frame. Example: ft=10 gives 55, an offset of 0.22 along the rotated up axis.
					float   ft2 = ft*0.500000f*(ft+1.000000f);
					p0.x += ft2*ptcl.fv0.x;
					p0.y += ft2*ptcl.fv0.y;
					p0.z += ft2*ptcl.fv0.z;
					// The first drawn frame only records the position, and its quad is not
					// written.
					if( ptcl.prev_pos.x == float.MaxValue )
					{
						ptcl.prev_pos = p0;
						if( --n == 0 )
						{
							break;
						}
						continue;
					}
					else
					{
						// Movement counts only when the squared step exceeds 0.0001, a length of
						// 0.01. Smaller steps reuse the last direction, and a particle with no
						// direction yet is skipped.
						float  d = 0.000100f;
						mtx1.x = p0.x-ptcl.prev_pos.x;
						mtx1.y = p0.y-ptcl.prev_pos.y;
						mtx1.z = p0.z-ptcl.prev_pos.z;
						float dist_sqr = mtx1.x*mtx1.x+mtx1.y*mtx1.y+mtx1.z*mtx1.z;
						if( dist_sqr > d )
						{
							dist_sqr = 1.000000f/Mathf.Sqrt(dist_sqr);
							mtx1.x = mtx1.x*dist_sqr;
							mtx1.y = mtx1.y*dist_sqr;
							mtx1.z = mtx1.z*dist_sqr;
							ptcl.move_dir = mtx1;
							ptcl.prev_pos = p0;
						}
						else
						{
							if( ptcl.move_dir.x != float.MaxValue )
							{
								mtx1 = ptcl.move_dir;
							}
							else
							{
								if( --n == 0 )
								{
									break;
								}
								continue;
							}
						}
						// mtx1 is the unit motion direction and forms the quad's long axis. The
						// other axis is motion crossed with the vector to the camera, so the quad
						// turns toward the camera around its motion line. A zero direction falls
						// back to the camera's right vector.
						if( mtx1.x == 0.000000f && mtx1.y == 0.000000f && mtx1.z == 0.000000f )
						{
							mtx0 = rymFXObject._cam_right;
						}
						else
						{
							float vx, vy, vz;
							vx = rymFXObject._cam_pos.x-p0.x;
							vy = rymFXObject._cam_pos.y-p0.y;
							vz = rymFXObject._cam_pos.z-p0.z;
							mtx0.x = mtx1.y*vz-vy*mtx1.z;
							mtx0.y = mtx1.z*vx-vz*mtx1.x;
							mtx0.z = mtx1.x*vy-vx*mtx1.y;
							mtx0.Normalize();
						}
					}
					// Vertex positions are written relative to the emitter's current position.
					p0.x -= emit_pos.x;
					p0.y -= emit_pos.y;
					p0.z -= emit_pos.z;
					float  sx, sy;
					// Both quad axes are scaled by particle size times emitter scale.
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
