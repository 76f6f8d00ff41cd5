/*
 * Spawns a flat quad at the plug's origin every 10 frames and keeps each for 30 frames, using one
 * Block of 16 slots as the pool. ParticleProc claims free slots, and ParticleUpdate ages each
 * quad, grows it and changes its color before writing its vertices, which Update then copies to
 * the mesh. The quad lies in the local x-z plane, turned by the emitter rotation through Rot2Vec.
 */
namespace eel
{
	using System;
	using UnityEngine;
	using rhyme;
	using Object = System.Object;

	/// @cond
	class EeL_btl_range_atkdown_01p4 : rymFXParticle2Base {
		Block[] m_blocks = new Block[1];
		public EeL_btl_range_atkdown_01p4() : base( 4 ) {
		}
		public override void Init() {
			m_max_ptcl_num = 3;
			Vector2[] uvs = {
				new Vector2(), new Vector2(),
				new Vector2(), new Vector2() };
			InitMesh( 16, new Color( 1, 1, 0, 1 ) * m_plug.real_color, uvs );
			for( int i = 0; i < 1; ++i ) {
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
					Vector3 pos0 = m_plug.transform.position;
					// The timer steps by 10 per emission. Example: from 0 with elapsed_frame 25,
					// it spawns at f = 25, 15 and 5 and ends at 5.
					for( ; m_emit_frame <= 0; m_emit_frame += 10.0f ) {
						float t = frame / m_plug.frame_num;
						float f = -m_emit_frame;
						// A spawn more than 30 frames late would already be expired, so it is
						// dropped.
						if( f <= 30 ) {
							Ptcl ptcl = null;
							int idx_x = m_find_x;
							int idx_y = m_find_y;
							int n = 16;
							// Round-robin slot search over the single block: n is 16, and the
							// block index always wraps back to 0.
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
								if( ++idx_y >= 1 ) {
									idx_y = 0;
								}
							}
							m_find_x = idx_x;
							m_find_y = idx_y;
							if( ptcl == null ) {
								continue;
							}
							ptcl.frame = -f;
							ptcl.init_pos = pos0;
							// Particles stay at the local origin; only size and color change with
							// age.
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
							ptcl.unique = m_rand.GetUIntMax();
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
			bool advance = elapsed_frame > 0;
			Vector2 uv0 = new Vector2( 0.0f, 0.0f );
			Vector2 uv1 = new Vector2( 1.0f, 1.0f );
			Vector2 uv0_new = new Vector2();
			Vector2 uv1_new = new Vector2();
			Color real_color = m_plug.real_color;
			Color c = new Color();
			m_update_color = true;
			// Blue stays zero for the particle's whole life.
			c.b = 0;
			c.a = real_color.a;
			Vector3 base_right = new Vector3( 1, 0, 0 );
			Vector3 base_up = new Vector3( 0, 0, 1 );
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
							step = -ptcl.frame;
							ptcl.frame = step;
						}
						if( ptcl.frame > 30 ) {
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
						// t is age/30, running from 0 to 1 over the lifetime.
						t = f * 0.033333f;
					} else {
						f = ptcl.frame;
						t = f * 0.033333f;
					}
					right = base_right;
					up = base_up;
					float mul;
					f = t;
					// The ease-out f = t(2 - t) takes mul from 0.5 to 1, so the quad grows from 3
					// to 6 units, fastest at first. Example: t 0.5 gives f 0.75, mul 0.875 and
					// size 5.25.
					f = -f * ( f - 2 );
					mul = 0.5f + 0.5f * f;
					scale.x = 6.0f * mul;
					scale.y = 6.0f * mul;
					f = t;
					// Until t 0.2, red is full and green rises to 0.252446. By t 0.5, red drops to
					// 0.502935 and green to 0. Red then fades to 0 at t 1.
					if( f < 0.2f ) {
						f *= 5;
						c.r = real_color.r * ( 1 );
						c.g = real_color.g * ( 0.252446f * f );
					} else if( f < 0.5f ) {
						f = ( f - 0.2f ) * 3.333333f;
						c.r = real_color.r * ( 1 + -0.497065f * f );
						c.g = real_color.g * ( 0.252446f + -0.252446f * f );
					} else {
						f = ( f - 0.5f ) * 2f;
						c.r = real_color.r * ( 0.502935f + -0.502935f * f );
						c.g = real_color.g * ( 0 );
					}
					// Bits 16 and 17 of unique mirror the whole texture horizontally or
					// vertically, per particle.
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
					if( trs ) {
						pos0.x = ptcl.pos.x * mtx_scale.x;
						pos0.y = ptcl.pos.y * mtx_scale.y;
						pos0.z = ptcl.pos.z * mtx_scale.z;
					} else {
						pos0 = ptcl.pos;
					}
					mat.GetRotate( out pos0, ref pos0 );
					// Rot2Vec turns the fixed x and z axes by the emitter rotation, so the quad
					// follows the plug's orientation.
					Rot2Vec( ref right, ref up, ref mat );
					pos0.x += mtx_pos.x;
					pos0.y += mtx_pos.y;
					pos0.z += mtx_pos.z;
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
		/// <summary>
		/// frame float.MaxValue marks a free slot; a negative frame marks a late spawn that
		/// ParticleUpdate converts to its age.
		/// </summary>
		class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			public uint unique;
			public float frame = float.MaxValue;
		}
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
