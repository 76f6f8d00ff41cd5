/*
 * Runs a pooled particle effect. Each frame ParticleProc emits particles while the plug is
 * enabled, and ParticleUpdate ages every live particle and writes one quad for it into the shared
 * vertex, UV and color arrays. Update then copies the positions and UVs to the mesh. Particles
 * start on a circle of radius 2.5, drift along local z and gain a growing offset along fv0, and
 * each quad stretches along its motion. The pool is two Blocks of 16 slots. A slot is free when
 * its frame is float.MaxValue and is freed once its age passes 32 frames.
 */
namespace eel
{
	using System;
	using UnityEngine;
	using rhyme;
	using Object = System.Object;

	/// @cond
	class EeL_btl_range_atkdown_01p3 : rymFXParticle2Base {
		/// <summary>
		/// Two blocks of 16 slots give 32 slots, which matches m_max_ptcl_num and the search count
		/// n in ParticleProc.
		/// </summary>
		Block[] m_blocks = new Block[2];
		public EeL_btl_range_atkdown_01p3() : base( 3 ) {
		}
		/// <summary>
		/// A 4x4 atlas of 0.25-sized cells. ParticleUpdate picks one cell by age, so 16 cells play
		/// over a particle's lifetime.
		/// </summary>
		static Vector2[] ms_uvs = {
			new Vector2( 0.0f, 0.75f ), new Vector2( 0.25f, 0.75f ),
			new Vector2( 0.5f, 0.75f ), new Vector2( 0.75f, 0.75f ),
			new Vector2( 0.0f, 0.5f ), new Vector2( 0.25f, 0.5f ),
			new Vector2( 0.5f, 0.5f ), new Vector2( 0.75f, 0.5f ),
			new Vector2( 0.0f, 0.25f ), new Vector2( 0.25f, 0.25f ),
			new Vector2( 0.5f, 0.25f ), new Vector2( 0.75f, 0.25f ),
			new Vector2( 0.0f, 0.0f ), new Vector2( 0.25f, 0.0f ),
			new Vector2( 0.5f, 0.0f ), new Vector2( 0.75f, 0.0f ), };
		public override void Init() {
			m_max_ptcl_num = 32;
			Vector2[] uvs = {
				new Vector2(), new Vector2(),
				new Vector2(), new Vector2() };
			InitMesh( 32, new Color( 1, 1, 1, 1 ) * m_plug.real_color, uvs );
			for( int i = 0; i < 2; ++i ) {
				// Each slot takes four vertices (see j in ParticleUpdate), so block 1 starts at
				// vertex 64, right after block 0's 16 quads.
				m_blocks[i] = new Block( i * 64 );
			}
		}
		public override void Update( Camera camera, float elapsed_frame ) {
			ParticleProc( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void ParticleProc( float elapsed_frame, float cur_frame, bool enable_skip ) {
			float frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			if( enable && CanEmit() ) {
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ) {
					rymMatrix3x3 mat;
					Vector3 pos0 = m_plug.transform.position;
					Quaternion quat = m_plug.transform.rotation;
					mat = new rymMatrix3x3();
					mat.FromQuaternion( ref quat );
					Vector3 scale = m_plug.transform.lossyScale;
					// When every axis of the lossy scale is 1, scale.x is set to float.MaxValue as
					// a flag, which skips the per-axis multiply of fv0 below.
					if( Mathf.Abs( 1.0f - scale.x ) < 1e-06f && Mathf.Abs( 1.0f - scale.y ) < 1e-06f && Mathf.Abs( 1.0f - scale.z ) < 1e-06f ) {
						scale.x = float.MaxValue;
					}
					// The loop emits one particle for each whole frame the timer has gone below
					// zero. Example: from 0 with elapsed_frame 2.5 the timer reaches -2.5, three
					// particles are emitted with f = 2.5, 1.5 and 0.5, and the timer ends at 0.5.
					for( ; m_emit_frame <= 0; ++m_emit_frame ) {
						float t = frame / m_plug.frame_num;
						float f = -m_emit_frame;
						// A spawn more than 32 frames late would already be past its lifetime, so
						// it is dropped.
						if( f <= 32 ) {
							Ptcl ptcl = null;
							int idx_x = m_find_x;
							int idx_y = m_find_y;
							int n = 32;
							// Round-robin search from the saved cursor across both blocks. n caps
							// the checks at 32, and if no slot is free ptcl stays null and this
							// emission is skipped.
							while( n > 0 ) {
								Block blk = m_blocks[idx_y];
								for( int i = idx_x; i < ( 16 ); ++i ) {
									if( blk.ptcls[i].frame == float.MaxValue ) {
										ptcl = blk.ptcls[i];
										blk.use_count++;
										m_active_num++;
										m_find_x = i + 1;
										m_find_y = idx_y;
										n = 0;
										break;
									}
									--n;
								}
								idx_x = 0;
								if( ++idx_y >= 2 ) {
									idx_y = 0;
								}
							}
							m_find_x = idx_x;
							m_find_y = idx_y;
							if( ptcl == null ) {
								continue;
							}
							// A negative frame marks a late spawn. On its first advancing pass,
							// ParticleUpdate turns it into age f instead of adding elapsed_frame.
							ptcl.frame = -f;
							ptcl.init_pos = pos0;
							// fv0 is the per-frame acceleration along the plug's rotated -y axis.
							mat.GetRotate( out ptcl.fv0, 0, -0.004f, 0 );
							if( scale.x != float.MaxValue ) {
								ptcl.fv0.x *= scale.x;
								ptcl.fv0.y *= scale.y;
								ptcl.fv0.z *= scale.z;
							}
							float rand_yaw = m_rand.GetFloat( 4.18879f ) - 2.094395f;
							// A yaw of 0 puts the particle at (0, 2.5), on local +y.
							ptcl.pos.x = rymSinCos.Sin( rand_yaw ) * 2.5f;
							ptcl.pos.y = rymSinCos.Cos( rand_yaw ) * 2.5f;
							ptcl.pos.z = 0;
							ptcl.speed.x = 0;
							ptcl.speed.y = 0;
							ptcl.speed.z = 1;
							// Width and height share one random offset, so height always exceeds
							// width by 0.2.
							float rand_add = m_rand.GetFloatSymmetry( 0.05f );
							float scale_x = 0.2f + rand_add;
							float scale_y = 0.4f + rand_add;
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
							ptcl.unique = m_rand.GetUIntMax();
							ptcl.w0 = 0.01f + m_rand.GetFloatSymmetry( 0.01f );
							// float.MaxValue in prev_pos.x and move_dir.x marks both as unset for
							// the direction logic in ParticleUpdate.
							ptcl.prev_pos.x = float.MaxValue;
							ptcl.move_dir.x = float.MaxValue;
						}
					}
				}
			}
			ParticleUpdate( elapsed_frame );
		}
		void ParticleUpdate( float elapsed_frame ) {
			Vector3 pos0, mtx_pos, mtx_scale, right, up;
			Quaternion mtx_quat;
			rymMatrix3x3 mat;
			bool trs = GetTRS( out mtx_pos, out mtx_quat, out mtx_scale, out mat, out pos0, out right, out up );
			// When elapsed_frame is zero or less, particles are redrawn at their current age
			// without moving or expiring.
			bool advance = elapsed_frame > 0;
			Vector2 uv0 = new Vector2( 0.0f, 0.0f );
			Vector2 uv1 = new Vector2( 1.0f, 1.0f );
			Vector2 uv0_new = new Vector2();
			Vector2 uv1_new = new Vector2();
			Color real_color = m_plug.real_color;
			Color c = new Color();
			m_update_color = true;
			c.r = real_color.r;
			c.a = real_color.a;
			Vector3 scale = new Vector3( 1.0f, 1.0f, 1.0f );
			Vector2[] uvs = m_uvs;
			Color[] vcs = m_colors;
			foreach( Block block in m_blocks ) {
				if( block == null ) {
					break;
				}
				if( block.use_count <= 0 ) {
					continue;
				}
				int left_num = block.use_count;
				// Walks slots from high to low. left_num stops the walk once every live particle in
				// the block has been visited.
				for( int i = 15; i >= 0; --i ) {
					Ptcl ptcl = block.ptcls[i];
					if( ptcl.frame == float.MaxValue ) {
						continue;
					}
					int j = block.idx_top + ( i << 2 );
					float t;
					float f;
					float step;
					if( advance ) {
						if( ptcl.frame >= 0 ) {
							step = elapsed_frame;
							ptcl.frame += step;
						} else {
							// For a late spawn, the stored negative frame becomes the age f, and
							// step becomes f so the position catches up by the same amount.
							step = -ptcl.frame;
							ptcl.frame = step;
						}
						if( ptcl.frame > 32 ) {
							ClearVtx( j );
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if( --left_num == 0 ) {
								break;
							}
							continue;
						}
						f = ptcl.frame;
						t = f * 0.03125f;
						// Speed is scaled by the particle's own w0, so each particle moves w0
						// units per frame along local z.
						step = ptcl.w0 * step;
						ptcl.pos.x += ptcl.speed.x * step;
						ptcl.pos.y += ptcl.speed.y * step;
						ptcl.pos.z += ptcl.speed.z * step;
					} else {
						f = ptcl.frame;
						t = f * 0.03125f;
					}
					scale.x = ptcl.scale_x;
					scale.y = ptcl.scale_y;
					f = t;
					// As t goes from 0 to 1, green falls from 0.753425 to 0 and blue from 0.127202
					// to 0, while red and alpha stay at the plug color.
					c.g = real_color.g * ( 0.753425f - 0.753425f * f );
					c.b = real_color.b * ( 0.127202f - 0.127202f * f );
					if( ( ptcl.unique & 65536u ) == 0 ) {
						uv0_new.x = uv1.x;
						uv1_new.x = uv0.x;
					} else {
						uv0_new.x = uv0.x;
						uv1_new.x = uv1.x;
					}
					if( ( ptcl.unique & 131072u ) == 0 ) {
						uv0_new.y = uv1.y;
						uv1_new.y = uv0.y;
					} else {
						uv0_new.y = uv0.y;
						uv1_new.y = uv1.y;
					}
					// t is age/32 and never exceeds 1 because older particles were freed, so idx
					// stays within 0 to 15. Example: age 11 gives t 0.34375 and idx 5, the cell at
					// (0.25, 0.5).
					uint idx = ( uint )( t * ( 16 - 0.001f ) );
					// A clear bit swaps the cell edges: for idx 5, an unflipped x runs from 0.25
					// to 0.5, while a flipped x runs from 0.5 to 0.25.
					if( ( ptcl.unique & 65536u ) == 0 ) {
						uv0_new.x = uv0_new.x - ( 1.0f - ms_uvs[idx].x ) + 0.25f;
						uv1_new.x = uv0_new.x - 0.25f;
					} else {
						uv0_new.x += ms_uvs[idx].x;
						uv1_new.x = uv0_new.x + 0.25f;
					}
					if( ( ptcl.unique & 131072u ) == 0 ) {
						uv0_new.y = uv0_new.y - ( 1.0f - ms_uvs[idx].y ) + 0.25f;
						uv1_new.y = uv0_new.y - 0.25f;
					} else {
						uv0_new.y += ms_uvs[idx].y;
						uv1_new.y = uv0_new.y + 0.25f;
					}
					if( trs ) {
						pos0.x = ptcl.pos.x * mtx_scale.x;
						pos0.y = ptcl.pos.y * mtx_scale.y;
						pos0.z = ptcl.pos.z * mtx_scale.z;
					} else {
						pos0 = ptcl.pos;
					}
					mat.GetRotate( out pos0, ref pos0 );
					pos0.x += mtx_pos.x;
					pos0.y += mtx_pos.y;
					pos0.z += mtx_pos.z;
					float tt = ptcl.frame;
					// p is the triangular number tt(tt+1)/2, the summed offset of a constant
					// per-frame acceleration. Age 4 gives 10, which moves the particle 0.04 units
					// at unit scale.
					float p = tt * 0.5f * ( tt + 1 );
					pos0.x += p * ptcl.fv0.x;
					pos0.y += p * ptcl.fv0.y;
					pos0.z += p * ptcl.fv0.z;
					// On the first drawn frame only the position relative to mtx_pos is recorded
					// and no vertices are written, because a direction needs two positions.
					if( ptcl.prev_pos.x == float.MaxValue ) {
						ptcl.prev_pos = pos0 - mtx_pos;
						if( --left_num == 0 ) {
							break;
						}
						continue;
					}
					up.x = pos0.x - mtx_pos.x - ptcl.prev_pos.x;
					up.y = pos0.y - mtx_pos.y - ptcl.prev_pos.y;
					up.z = pos0.z - mtx_pos.z - ptcl.prev_pos.z;
					float l = up.x * up.x + up.y * up.y + up.z * up.z;
					// Moves shorter than 0.01 reuse the last direction; if none is stored yet, the
					// particle is skipped this frame.
					if( l > 0.0001f ) {
						l = 1.0f / Mathf.Sqrt( l );
						up.x *= l;
						up.y *= l;
						up.z *= l;
						ptcl.move_dir = up;
						ptcl.prev_pos = pos0 - mtx_pos;
					} else if( ptcl.move_dir.x != float.MaxValue ) {
						up = ptcl.move_dir;
					} else {
						if( --left_num == 0 ) {
							break;
						}
						continue;
					}
					// right is perpendicular to both the motion and the view vector, so the quad
					// stretches along its path while facing the camera.
					if( up.x == 0 && up.y == 0 && up.z == 0 ) {
						right = rymFXObject._cam_right;
					} else {
						Vector3 v;
						v.x = rymFXObject._cam_pos.x - pos0.x;
						v.y = rymFXObject._cam_pos.y - pos0.y;
						v.z = rymFXObject._cam_pos.z - pos0.z;
						right.x = up.y * v.z - v.y * up.z;
						right.y = up.z * v.x - v.z * up.x;
						right.z = up.x * v.y - v.x * up.y;
						right.Normalize();
					}
					// Vertex positions are passed relative to mtx_pos.
					pos0.x -= mtx_pos.x;
					pos0.y -= mtx_pos.y;
					pos0.z -= mtx_pos.z;
					float w = scale.x * mtx_scale.x;
					float h = scale.y * mtx_scale.y;
					right.x *= w;
					right.y *= w;
					right.z *= w;
					up.x *= h;
					up.y *= h;
					up.z *= h;
					SetVtxPos( j, ref pos0, ref right, ref up );
					SetVtxUV( uvs, j, ref uv0_new, ref uv1_new );
					SetVtxColor( vcs, j, ref c );
					if( --left_num == 0 ) {
						break;
					}
				}
			}
		}
		class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			public Vector3 speed;
			public float scale_x, scale_y;
			public uint unique;
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public Vector3 fv0;
			public float w0;
			public float frame = float.MaxValue;
		}
		/// <summary>
		/// use_count lets ParticleUpdate skip empty blocks and stop early; idx_top is the first
		/// vertex of the block's quads.
		/// </summary>
		class Block {
			public int use_count, idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block( int idx ) {
				idx_top = idx;
				for( int i = 0; i < ( 16 ); ++i ) {
					ptcls[i] = new Ptcl();
				}
			}
		}
	}
	/// @endcond
}
