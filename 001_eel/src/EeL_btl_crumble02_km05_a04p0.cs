/*
 * Runs one particle emitter of an effect. Each Update call may spawn particles into a fixed pool
 * while the plug is enabled. Enable then ages, moves and writes every live particle into the mesh
 * arrays, and Update afterwards assigns the vertices and UVs to m_mesh. The pool is two Blocks of
 * sixteen Ptcl slots; each slot owns four consecutive vertices and is free while its frame equals
 * FRAME_UNPLAY. A burst of two particles fires every two frames of accumulated time. Each particle
 * starts at a random offset stretched along Y, flies outward with easing-out speed, shrinks and
 * then grows, and fades in and then out over its life.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble02_km05_a04p0 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km05_a04p0() : base ( (uint) 0 )
		{
		}
		public override void Init()
		{
			// The cap given to the base is 30, while the pool built below has 32 slots (2 blocks ×
			// 16).
			m_max_ptcl_num = 30;
			Vector2[] ary_uv = new Vector2[] { new Vector2(0.000000f, 0.000000f)
                                             , new Vector2(0.000000f, 0.000000f)
                                             , new Vector2(0.000000f, 0.000000f)
                                             , new Vector2(0.000000f, 0.000000f)
                                             };
			// 32 matches MAX_BLOCK × MAX_PTCL_IN_BLOCK. The tint here is the same factor that
			// Enable rebuilds every frame.
			InitMesh ( 32, new Color(0.502935f, 0.502935f, 0.491194f, 1.000000f) * m_plug.real_color, ary_uv );
			// Block i starts at vertex i × 64 because 16 slots × 4 vertices = 64, so block 1
			// covers vertices 64 to 127.
			for ( int i = 0; i < 2; i++ ) {
				m_blocks[i] = new Block(i * 64);
			}
		}
		public override void Update ( Camera camera, float elapsed_frame )
		{
			// The simulation runs before the assignments so the arrays given to the mesh hold this
			// frame's data.
			Update( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv       = m_uvs;
		}
		private void Update( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float local_frame = cur_frame - m_plug.start;
			bool emit_enable = m_plug.IsEnable( cur_frame );
			if ( emit_enable && CanEmit() ) {
				// m_emit_frame is a countdown carried across calls. Each pass of the loop emits
				// one burst and adds 2 frames back. Example: at 0.5 with elapsed 3 it drops to
				// -2.5, which gives bursts with lags 2.5 and 0.5 before it settles at 1.5.
				m_emit_frame -= elapsed_frame;
				while ( m_emit_frame <= 0.000000f ) {
					Vector3 cur_pos = m_plug.transform.position;
					float frame      = local_frame;
					float frame_rate = frame / m_plug.frame_num;
					int count        = (int) 2;
					// emit_frame is how many frames late this burst is, and it becomes the
					// particle's negative starting frame.
					float emit_frame = -m_emit_frame;
					for ( ; count > 0; count-- ) {
						float life = 45.000000f + m_rand.GetFloatSymmetry(15.000000f);
						// A particle whose lag already exceeds its life would be dead on arrival,
						// so it is skipped.
						if ( emit_frame > life ) { continue; }
						Ptcl p = null;
						int x = m_find_x;
						int y = m_find_y;
						// The search visits at most all 32 slots, starting at the saved cursor and
						// wrapping from the last block back to the first.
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
						// When the pool is full this particle is dropped, but the burst loop still
						// counts it.
						if ( p == null ) { continue; }
						p.life = life;
						// A negative frame marks the particle as new. Enable turns it into a
						// positive age of emit_frame frames and moves it that far in one step.
						p.frame = -emit_frame;
						p.init_pos = cur_pos;
						float sin, cos;
						rymSinCos.Get( m_rand.GetFloat( rymDefine.PI ), out sin, out cos );
						// len is the square root of a random value. It scales a narrow ellipse
						// with an X spread of 0.1 and a Y spread of 4.
						float len = rymUtil.FastSqrt( m_rand.GetFloat() );
						p.pos.x = 0.100000f * len * sin;
						p.pos.y = 4.000000f * len * cos;
						len *= rymDefine.HALF_PI;
						float sin_z, cos_z;
						rymSinCos.Get( len, out sin_z, out cos_z );
						len = m_rand.GetFloatSymmetry();
						// The ±(1 − r²) mapping pushes the random depth factor toward ±1. For
						// example, r = 0.5 gives 0.75 and r = −0.5 gives −0.75.
						if ( len >= 0.0f ) {
							len = 1.0f - len * len;
						} else {
							len = -1.0f + len * len;
						}
						// For len between 0 and 1, cos_z falls from 1 to 0, so particles farther
						// along the ellipse get less depth.
						p.pos.z = 0.750000f * len * rymUtil.FastSqrt( cos_z );
						// Only roll is set, and Enable turns this rotation into the quad's
						// orientation.
						float roll = rymDefine.HALF_PI + m_rand.GetFloatSymmetry( rymDefine.PI + rymDefine.HALF_PI );
						rymUtil.QuaternionZXY( out p.rot, roll, 0.000000f, 0.000000f );
						// The velocity direction is the start offset normalised, so particles fly
						// away from the emitter centre. Unity's Normalize gives zero for a zero
						// offset. The three random tilts then spread the directions.
						p.speed = p.pos;
						p.speed.Normalize();
						rymUtil.RotateZXY( ref p.speed
                                         , m_rand.GetFloatSymmetry(rymDefine.PI / 6)
                                         , m_rand.GetFloatSymmetry(rymDefine.PI / 6)
                                         , m_rand.GetFloatSymmetry(rymDefine.PI / 6)
                                         );
						float scale_x   = 1.250000f;
						float scale_y   = 1.250000f;
						// One shared jitter on both axes keeps each quad's width and height equal.
						float range = m_rand.GetFloatSymmetry(0.25f);
						scale_x += range;
						scale_y += range;
						p.scale_x       = scale_x;
						p.scale_y       = scale_y;
						// Bits 16 and 17 of unique choose the UV mirroring in Enable.
						p.unique        = m_rand.GetUIntMax();
					} //for

					m_emit_frame += 2.000000f;
				} //while
			}
			// This runs even when emission is off, so existing particles keep ageing and expiring.
			Enable( elapsed_frame );
		}
		private void Enable( float elapsed_frame )
		{
			Vector3 trs_pos, trs_scl, temp_pos, bb_x, bb_y;
			Quaternion rot;
			rymMatrix3x3 rym_mat;
			// is_mat decides whether the transform scale is applied to particle offsets.
			bool is_mat = GetTRS( out trs_pos, out rot, out trs_scl, out rym_mat, out temp_pos, out bb_x, out bb_y );
			// With zero elapsed time nothing moves or expires, and life_rate is only recomputed
			// from the stored frame.
			bool is_frame = elapsed_frame > 0.000000f;
			Vector2 org = new Vector2(0.000000f, 0.000000f);
			Vector2 dst = new Vector2(1.000000f, 1.000000f);
			Vector2 uv_bl, uv_tr;
			uv_bl = new Vector2();
			uv_tr = new Vector2();
			Color col;
			col = new Color{ r=m_plug.real_color.r * 0.502935f, g=m_plug.real_color.g * 0.502935f, b=m_plug.real_color.b * 0.491194f, a=m_plug.real_color.a };
			// Setting this flag makes is_color true, so full colours rather than alpha alone are
			// written every frame.
			m_update_color   = true;
			bool is_color = m_plug.update_color || m_update_color;
			Quaternion rot_vtx;
			rot_vtx = new Quaternion();
			Vector3 scl_vtx = new Vector3(1.000000f, 1.000000f, 1.000000f);
			Vector2[] uvs    = m_uvs;
			Color[]   colors = m_colors;
			foreach ( Block b in m_blocks ) {
				if ( b == null ) { break; }
				// Empty blocks are skipped. The local use_count lets the slot scan stop as soon as
				// every live particle in the block has been handled.
				if ( b.use_count <= 0 ) { continue; }
				int use_count = b.use_count;
				int i         = MAX_PTCL_IN_BLOCK;
				while ( --i >= 0 ) {
					Ptcl p = b.ptcls[i];
					if ( p.frame == FRAME_UNPLAY ) { continue; }
					// Each slot owns four vertices. For example, block 1 slot 3 maps to 64 + 12 =
					// 76.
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
						// Expiry clears the slot's four vertices and frees the slot so the
						// emitter's search can reuse it.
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
						float decel = life_rate;
						// With t = life_rate, 2t − t² eases from 0 to 1, so the speed factor falls
						// from 0.04 at birth to 0 at death. At t = 0.5 it is 0.04 × 0.25 = 0.01.
						decel = -decel * ( decel - 2.0f );
						decel = 0.040000f + -0.040000f * decel;
						frame_rate = decel * frame_rate;
						p.pos.x   += p.speed.x * frame_rate;
						p.pos.y   += p.speed.y * frame_rate;
						p.pos.z   += p.speed.z * frame_rate;
					} else {
						float frame = p.frame;
						life_rate = frame / p.life;
					}
					rot_vtx = p.rot;
					float scale_x, scale_y;
					float scale = life_rate;
					// Over the first 10% of life the size shrinks from 1 to 0.5, then it grows
					// back to 1 at death. 1.111111 rescales 0.1–1 to 0–1, so t = 0.55 gives 0.75.
					if ( scale < 0.100000f ) {
						scale *= 10.000000f;
						scale_x = 1.000000f + -0.500000f * scale;
						scale_y = 1.000000f + -0.500000f * scale;
					} else {
						scale = ( scale - 0.100000f ) * 1.111111f;
						scale_x = 0.500000f + 0.500000f * scale;
						scale_y = 0.500000f + 0.500000f * scale;
					}
					scl_vtx.x = p.scale_x * scale_x;
					scl_vtx.y = p.scale_y * scale_y;
					float alpha;
					float a = life_rate;
					// Alpha rises linearly to 1 over the first 20% of life, then falls to 0 at
					// death. For example, t = 0.6 gives 1 − 0.4 × 1.25 = 0.5.
					if ( a < 0.200000f ) {
						a *= 5.000000f;
						alpha = a;
					} else {
						a = ( a - 0.200000f ) * 1.250000f;
						alpha = 1.000000f - a;
					}
					col.a = m_plug.real_color.a * alpha;
					// A clear bit swaps the U ends and mirrors the texture horizontally. Bit 17
					// does the same for V.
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
					// The offset is multiplied by the transform scale only when GetTRS reports a
					// matrix, and it is then rotated by rym_mat.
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
					// Rot2VecBB fills temp_pos and bb_y from the particle's roll. They are scaled
					// by width and height before SetVtxPos uses them with pos_vtx.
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
					if ( is_color ) {
						SetVtxColor( colors, idx, ref col );
					} else {
						SetVtxAlpha( colors, idx, ref col );
					}
					if ( --use_count == 0 ) { break; }
				}
			}
		}
		/// <summary>
		/// A slot whose frame equals FRAME_UNPLAY is free, and every new Ptcl starts free.
		/// </summary>
		private Block[] m_blocks = new Block[2];
		private const int   MAX_BLOCK         = 2;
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
		/// use_count is the number of live slots in the block, and idx_top is its first vertex
		/// index.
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
