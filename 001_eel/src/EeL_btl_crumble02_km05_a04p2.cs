/*
 * Runs one particle emitter of an effect. While the plug is enabled, bursts of four particles fire
 * every two frames of accumulated time into a pool of four Blocks of sixteen slots. Enable then
 * ages, moves and writes each live particle's quad into the mesh arrays that Update assigns to
 * m_mesh. Particles start on a wide, flat patch in the XY plane, drift outward at a constant rate,
 * shrink over their life and follow a vertical arc that rises and then falls. A slot is free while
 * its frame equals FRAME_UNPLAY, and each slot owns four consecutive vertices.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble02_km05_a04p2 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km05_a04p2() : base ( (uint) 2 )
		{
		}
		public override void Init()
		{
			// The base cap is 60, while the pool below has 64 slots (4 × 16).
			m_max_ptcl_num = 60;
			Vector2[] ary_uv = new Vector2[] { new Vector2(0.000000f, 0.000000f)
                                             , new Vector2(0.000000f, 0.000000f)
                                             , new Vector2(0.000000f, 0.000000f)
                                             , new Vector2(0.000000f, 0.000000f)
                                             };
			InitMesh ( 64, new Color(0.502935f, 0.502935f, 0.502935f, 1.000000f) * m_plug.real_color, ary_uv );
			// Each block reserves 64 vertices (16 slots × 4), so the blocks start at 0, 64, 128
			// and 192.
			for ( int i = 0; i < 4; i++ ) {
				m_blocks[i] = new Block(i * 64);
			}
		}
		public override void Update ( Camera camera, float elapsed_frame )
		{
			Update( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv       = m_uvs;
		}
		private void Update( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float local_frame = cur_frame - m_plug.start;
			bool emit_enable = m_plug.IsEnable( cur_frame );
			if ( emit_enable && CanEmit() ) {
				// m_emit_frame counts down across calls. Each loop pass emits four particles and
				// adds 2 frames back, so elapsed 5 from 0 produces bursts lagging 5, 3 and 1
				// frames.
				m_emit_frame -= elapsed_frame;
				while ( m_emit_frame <= 0.000000f ) {
					Vector3 cur_pos = m_plug.transform.position;
					float frame      = local_frame;
					float frame_rate = frame / m_plug.frame_num;
					int count        = (int) 4;
					float emit_frame = -m_emit_frame;
					for ( ; count > 0; count-- ) {
						float life = 45.000000f + m_rand.GetFloatSymmetry(15.000000f);
						// A particle whose lag already exceeds its life is never spawned.
						if ( emit_frame > life ) { continue; }
						Ptcl p = null;
						int x = m_find_x;
						int y = m_find_y;
						// The search checks up to all 64 slots, starting at the stored cursor and
						// wrapping past the last block.
						int find_count = (int) MAX_BLOCK * (int) MAX_PTCL_IN_BLOCK;
						while ( find_count > 0 ) {
							Block b = m_blocks[y];
							while ( x < MAX_PTCL_IN_BLOCK ) {
								if ( b.ptcls[x].frame == FRAME_UNPLAY ) {
									p = b.ptcls[x];
									b.use_count++;
									m_active_num++;
									m_find_x = x + 1;
									m_find_y = y;
									find_count = 0;
									break;
								}
								x++;
								find_count--;
							}
							x = 0;
							y++;
							if ( y >= MAX_BLOCK ) { y = 0; }
						}
						m_find_x = x;
						m_find_y = y;
						if ( p == null ) { continue; }
						p.life = life;
						// A negative frame tells Enable to jump the particle to an age of
						// emit_frame frames.
						p.frame = -emit_frame;
						p.init_pos = cur_pos;
						// Z is zero, so the start offsets lie on a flat patch that is wider in X
						// (±4 scale) than in Y (±0.8 scale).
						p.pos.x = m_rand.GetFloatSymmetry(4.000000f);
						p.pos.y = m_rand.GetFloatSymmetry(0.800000f);
						p.pos.z = 0.000000f;
						float roll = m_rand.GetFloatSymmetry( rymDefine.PI + rymDefine.PI );
						rymUtil.QuaternionZXY( out p.rot, roll, 0.000000f, 0.000000f );
						// The direction is the normalised start offset, so particles spread
						// outward. A zero offset gives zero speed under Unity's Normalize.
						p.speed = p.pos;
						p.speed.Normalize();
						rymUtil.RotateZXY( ref p.speed
                                         , m_rand.GetFloatSymmetry(rymDefine.PI / 6)
                                         , m_rand.GetFloatSymmetry(rymDefine.PI / 6)
                                         , m_rand.GetFloatSymmetry(rymDefine.PI / 6)
                                         );
						float scale_x   = 0.200000f;
						float scale_y   = 0.200000f;
						// Width and height get separate jitters, so quads can be non-square.
						scale_x += m_rand.GetFloatSymmetry(0.125f);
						scale_y += m_rand.GetFloatSymmetry(0.125f);
						p.scale_x       = scale_x;
						p.scale_y       = scale_y;
						// Bits 16 and 17 of this value choose the UV mirroring in Enable.
						p.unique        = m_rand.GetUIntMax();
					} //for

					m_emit_frame += 2.000000f;
				} //while
			}
			Enable( elapsed_frame );
		}
		private void Enable( float elapsed_frame )
		{
			Vector3 trs_pos, trs_scl, temp_pos, bb_x, bb_y;
			Quaternion rot;
			rymMatrix3x3 rym_mat;
			bool is_mat = GetTRS( out trs_pos, out rot, out trs_scl, out rym_mat, out temp_pos, out bb_x, out bb_y );
			// With no elapsed time, particles neither move nor expire.
			bool is_frame = elapsed_frame > 0.000000f;
			Vector2 org = new Vector2(0.000000f, 0.000000f);
			Vector2 dst = new Vector2(1.000000f, 1.000000f);
			Vector2 uv_bl, uv_tr;
			uv_bl = new Vector2();
			uv_tr = new Vector2();
			Color col;
			col = new Color{ r=m_plug.real_color.r * 0.502935f, g=m_plug.real_color.g * 0.502935f, b=m_plug.real_color.b * 0.502935f, a=m_plug.real_color.a };
			// Nothing here forces m_update_color, so colours are written only when the plug or the
			// base requests it.
			bool is_color = m_plug.update_color || m_update_color;
			Quaternion rot_vtx;
			rot_vtx = new Quaternion();
			Vector3 scl_vtx = new Vector3(1.000000f, 1.000000f, 1.000000f);
			Vector2[] uvs    = m_uvs;
			Color[]   colors = m_colors;
			foreach ( Block b in m_blocks ) {
				if ( b == null ) { break; }
				// Empty blocks are skipped, and the local counter stops the scan after the last
				// live particle in the block.
				if ( b.use_count <= 0 ) { continue; }
				int use_count = b.use_count;
				int i         = MAX_PTCL_IN_BLOCK;
				while ( --i >= 0 ) {
					Ptcl p = b.ptcls[i];
					if ( p.frame == FRAME_UNPLAY ) { continue; }
					// For example, block 3 slot 2 maps to 192 + 8 = 200.
					int idx = b.idx_top + ( i << 2 );
					float life_rate, frame_rate;
					if ( is_frame ) {
						if ( p.frame >= 0.000000f ) {
							frame_rate = elapsed_frame;
							p.frame += frame_rate;
						} else {
							frame_rate = -p.frame;
							p.frame = frame_rate;
						}
						// Expired particles clear their vertices and free their slot.
						if ( p.frame > p.life ) {
							ClearVtx( idx );
							p.frame = FRAME_UNPLAY;
							b.use_count--;
							m_active_num--;
							if ( --use_count == 0 ) { break; }
							continue;
						}
						life_rate = p.frame;
						life_rate  /= p.life;
						// The speed factor is a constant 0.04 per frame, with no easing.
						frame_rate = 0.040000f * frame_rate;
						p.pos.x   += p.speed.x * frame_rate;
						p.pos.y   += p.speed.y * frame_rate;
						p.pos.z   += p.speed.z * frame_rate;
					} else {
						float frame = p.frame;
						life_rate = frame / p.life;
					}
					rot_vtx = p.rot;
					float scale = life_rate;
					// Size is 1 − 0.8 t², so it is 0.8 at half life and 0.2 at death.
					scale *= scale;
					float s = 1.000000f + -0.800000f * scale;
					scl_vtx.x = p.scale_x * s;
					scl_vtx.y = p.scale_y * s;
					// A clear bit mirrors U, and bit 17 mirrors V.
					if( ( p.unique & 0x00010000 ) == 0 ) {
						uv_bl.x = dst.x;
						uv_tr.x = org.x;
					} else {
						uv_bl.x = org.x;
						uv_tr.x = dst.x;
					}
					if( ( p.unique & 0x00020000 ) == 0 ) {
						uv_bl.y = dst.y;
						uv_tr.y = org.y;
					} else {
						uv_bl.y = org.y;
						uv_tr.y = dst.y;
					}
					// Offsets take the transform scale only when GetTRS reports a matrix, and
					// rym_mat then rotates them.
					Vector3 pos_vtx;
					// Rot
					if ( is_mat ) {
						pos_vtx.x = p.pos.x * trs_scl.x;
						pos_vtx.y = p.pos.y * trs_scl.y;
						pos_vtx.z = p.pos.z * trs_scl.z;
					} else {
						pos_vtx = p.pos;
					}
					rym_mat.GetRotate( out pos_vtx, ref pos_vtx );
					pos_vtx.x += trs_pos.x;
					pos_vtx.y += trs_pos.y;
					pos_vtx.z += trs_pos.z;
					// The vertical arc is added after rotation and is not scaled, using age f:
					// +0.05 f − 0.001 f(f + 1). At age 30 this is 1.5 − 0.93 = +0.57, and at age
					// 50 it is 2.5 − 2.55 = −0.05.
					float up = p.frame;
					pos_vtx.y += up * 0.050000f;
					float down = p.frame;
					down = down * 0.500000f * ( down + 1.000000f );
					pos_vtx.y += down * -0.002000f;
					// Rot2VecBB derives temp_pos and bb_y from the particle's roll, and both are
					// scaled by width and height before SetVtxPos.
					Rot2VecBB( out temp_pos, out bb_y, ref rot_vtx );
					pos_vtx.x -= trs_pos.x;
					pos_vtx.y -= trs_pos.y;
					pos_vtx.z -= trs_pos.z;
					float bb_scale_x = scl_vtx.x * trs_scl.x;
					float bb_scale_y = scl_vtx.y * trs_scl.y;
					temp_pos.x *= bb_scale_x;
					temp_pos.y *= bb_scale_x;
					temp_pos.z *= bb_scale_x;
					bb_y.x = bb_y.x * bb_scale_y;
					bb_y.y = bb_y.y * bb_scale_y;
					bb_y.z = bb_y.z * bb_scale_y;
					SetVtxPos( idx, ref pos_vtx, ref temp_pos, ref bb_y );
					SetVtxUV( uvs, idx, ref uv_bl, ref uv_tr );
					// When is_color is false the vertex colours stay as they are, and this emitter
					// never changes alpha.
					if ( is_color ) {
						SetVtxColor( colors, idx, ref col );
					}
					if ( --use_count == 0 ) { break; }
				}
			}
		}
		/// <summary>
		/// A slot is free while its frame is FRAME_UNPLAY, which every new Ptcl starts with.
		/// </summary>
		private Block[] m_blocks = new Block[4];
		private const int   MAX_BLOCK         = 4;
		private const int   MAX_PTCL_IN_BLOCK = 16;
		private const float FRAME_UNPLAY      = float.MaxValue;
		class Ptcl {
			public Vector3    pos;
			public Vector3    init_pos;
			public float      frame = FRAME_UNPLAY;
			public float      life;
			public Vector3    speed;
			public Quaternion rot;
			public float      scale_x;
			public float      scale_y;
			public uint       unique;
		}
		/// <summary>
		/// use_count is the number of live slots, and idx_top is the block's first vertex index.
		/// </summary>
		class Block {
			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < MAX_PTCL_IN_BLOCK; i++) {
					ptcls[i] = new Ptcl();
				}
			}
			public Ptcl[]     ptcls    = new Ptcl[MAX_PTCL_IN_BLOCK];
			public int use_count;
			public int idx_top;
		}
	}
}
