/*
 * Runs one particle emitter of an effect. While the plug is enabled, each Update spawns bursts of
 * two particles every two frames of accumulated time into a pool of two Blocks with sixteen slots
 * each. Enable then advances every live particle and writes its quad, and Update assigns the
 * vertex and UV arrays to m_mesh. A slot owns four consecutive vertices and counts as free while
 * its frame is FRAME_UNPLAY. Particles start on a tall, thin random ellipse, move outward with
 * decaying speed, dip in size early and recover, and fade in quickly before fading out.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble02_km05_a04p1 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km05_a04p1() : base ( (uint) 1 )
		{
		}
		public override void Init()
		{
			// The base cap is 30, while the pool below holds 32 slots.
			m_max_ptcl_num = 30;
			Vector2[] ary_uv = new Vector2[] { new Vector2(0.000000f, 0.000000f)
                                             , new Vector2(0.000000f, 0.000000f)
                                             , new Vector2(0.000000f, 0.000000f)
                                             , new Vector2(0.000000f, 0.000000f)
                                             };
			// 32 equals 2 blocks × 16 slots, and the tint factor matches the one Enable
			// recomputes.
			InitMesh ( 32, new Color(0.502935f, 0.502935f, 0.491194f, 1.000000f) * m_plug.real_color, ary_uv );
			// Block i starts at vertex i × 64 because each block needs 16 × 4 vertices. Block 0
			// uses 0–63 and block 1 uses 64–127.
			for ( int i = 0; i < 2; i++ ) {
				m_blocks[i] = new Block(i * 64);
			}
		}
		public override void Update ( Camera camera, float elapsed_frame )
		{
			// Simulation comes first so the arrays handed to the mesh are current.
			Update( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv       = m_uvs;
		}
		private void Update( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float local_frame = cur_frame - m_plug.start;
			bool emit_enable = m_plug.IsEnable( cur_frame );
			if ( emit_enable && CanEmit() ) {
				// The countdown persists between calls. Every loop pass emits a burst and adds 2
				// frames back. Example: 1.0 with elapsed 4 becomes -3, which gives bursts lagging
				// 3 and 1 frames before it ends at 1.
				m_emit_frame -= elapsed_frame;
				while ( m_emit_frame <= 0.000000f ) {
					Vector3 cur_pos = m_plug.transform.position;
					float frame      = local_frame;
					float frame_rate = frame / m_plug.frame_num;
					int count        = (int) 2;
					// The burst's lateness in frames is stored later as the particle's negative
					// frame.
					float emit_frame = -m_emit_frame;
					for ( ; count > 0; count-- ) {
						float life = 45.000000f + m_rand.GetFloatSymmetry(15.000000f);
						// If the lag is already past this particle's life, it is never spawned.
						if ( emit_frame > life ) { continue; }
						Ptcl p = null;
						int x = m_find_x;
						int y = m_find_y;
						// The search checks at most 32 slots, beginning at the stored cursor and
						// wrapping to block 0 after the last block.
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
						// No free slot means the particle is lost, though the burst count still
						// decreases.
						if ( p == null ) { continue; }
						p.life = life;
						// Enable flips this negative value into a positive age and moves the
						// particle by that many frames at once.
						p.frame = -emit_frame;
						p.init_pos = cur_pos;
						float sin, cos;
						rymSinCos.Get( m_rand.GetFloat( rymDefine.PI ), out sin, out cos );
						// The square root of a random value sets how far along a narrow ellipse
						// the particle sits: 0.1 across X and 4 along Y.
						float len = rymUtil.FastSqrt( m_rand.GetFloat() );
						p.pos.x = 0.100000f * len * sin;
						p.pos.y = 4.000000f * len * cos;
						len *= rymDefine.HALF_PI;
						float sin_z, cos_z;
						rymSinCos.Get( len, out sin_z, out cos_z );
						len = m_rand.GetFloatSymmetry();
						// The ±(1 − r²) mapping biases the depth factor toward ±1. For example, r
						// = −0.5 gives −0.75.
						if ( len >= 0.0f ) {
							len = 1.0f - len * len;
						} else {
							len = -1.0f + len * len;
						}
						// For len between 0 and 1, sqrt(cos_z) shrinks to 0 as len approaches 1,
						// which thins the depth toward the ellipse ends.
						p.pos.z = 0.750000f * len * rymUtil.FastSqrt( cos_z );
						// This roll about Z is the only rotation, and Enable uses it to orient the
						// quad.
						float roll = rymDefine.HALF_PI + m_rand.GetFloatSymmetry( rymDefine.PI + rymDefine.HALF_PI );
						rymUtil.QuaternionZXY( out p.rot, roll, 0.000000f, 0.000000f );
						// The speed points along the start offset, so particles fly outward.
						// Unity's Normalize returns zero for a zero vector. Random tilts on three
						// axes then scatter the direction.
						p.speed = p.pos;
						p.speed.Normalize();
						rymUtil.RotateZXY( ref p.speed
                                         , m_rand.GetFloatSymmetry(rymDefine.PI / 6)
                                         , m_rand.GetFloatSymmetry(rymDefine.PI / 6)
                                         , m_rand.GetFloatSymmetry(rymDefine.PI / 6)
                                         );
						float scale_x   = 1.250000f;
						float scale_y   = 1.250000f;
						// The same jitter goes on both axes, so each quad keeps equal width and
						// height.
						float range = m_rand.GetFloatSymmetry(0.25f);
						scale_x += range;
						scale_y += range;
						p.scale_x       = scale_x;
						p.scale_y       = scale_y;
						// Enable reads bits 16 and 17 of this value to mirror U and V.
						p.unique        = m_rand.GetUIntMax();
					} //for

					m_emit_frame += 2.000000f;
				} //while
			}
			// This is called outside the emission check so live particles still age and expire
			// after emission stops.
			Enable( elapsed_frame );
		}
		private void Enable( float elapsed_frame )
		{
			Vector3 trs_pos, trs_scl, temp_pos, bb_x, bb_y;
			Quaternion rot;
			rymMatrix3x3 rym_mat;
			// is_mat controls whether offsets are scaled by the transform scale.
			bool is_mat = GetTRS( out trs_pos, out rot, out trs_scl, out rym_mat, out temp_pos, out bb_x, out bb_y );
			// Zero elapsed time freezes motion and expiry, and only life_rate is recomputed.
			bool is_frame = elapsed_frame > 0.000000f;
			Vector2 org = new Vector2(0.000000f, 0.000000f);
			Vector2 dst = new Vector2(1.000000f, 1.000000f);
			Vector2 uv_bl, uv_tr;
			uv_bl = new Vector2();
			uv_tr = new Vector2();
			Color col;
			col = new Color{ r=m_plug.real_color.r * 0.502935f, g=m_plug.real_color.g * 0.502935f, b=m_plug.real_color.b * 0.491194f, a=m_plug.real_color.a };
			// Setting this flag forces is_color, so SetVtxColor runs for every particle.
			m_update_color   = true;
			bool is_color = m_plug.update_color || m_update_color;
			Quaternion rot_vtx;
			rot_vtx = new Quaternion();
			Vector3 scl_vtx = new Vector3(1.000000f, 1.000000f, 1.000000f);
			Vector2[] uvs    = m_uvs;
			Color[]   colors = m_colors;
			foreach ( Block b in m_blocks ) {
				if ( b == null ) { break; }
				// Blocks with no live particles are skipped. The local counter ends the scan once
				// all of the block's live slots are done.
				if ( b.use_count <= 0 ) { continue; }
				int use_count = b.use_count;
				int i         = MAX_PTCL_IN_BLOCK;
				while ( --i >= 0 ) {
					Ptcl p = b.ptcls[i];
					if ( p.frame == FRAME_UNPLAY ) { continue; }
					// Four vertices per slot, so block 0 slot 5 maps to 0 + 20 = 20.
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
						// Dead particles get their vertices cleared and their slot freed for the
						// emitter's search.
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
						// For t = life_rate, 2t − t² eases from 0 to 1, so the speed factor drops
						// from 0.04 to 0. At t = 0.25 it is 0.04 × 0.5625 = 0.0225.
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
					// The size falls from 1 to 0.5 over the first 10% of life, then climbs back to
					// 1. For example, t = 1 gives (0.9 × 1.111111) ≈ 1, so 0.5 + 0.5 = 1.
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
					// The fade in covers the first 20% of life and the fade out the rest. t = 0.1
					// gives alpha 0.5, and t = 0.8 gives 1 − 0.75 = 0.25.
					if ( a < 0.200000f ) {
						a *= 5.000000f;
						alpha = a;
					} else {
						a = ( a - 0.200000f ) * 1.250000f;
						alpha = 1.000000f - a;
					}
					col.a = m_plug.real_color.a * alpha;
					// A clear bit reverses the U ends and mirrors horizontally. Bit 17 controls V
					// the same way.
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
					// Offsets take the transform scale only when GetTRS reports a matrix, then
					// rym_mat rotates them.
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
					// Rot2VecBB derives temp_pos and bb_y from the roll. These vectors are scaled
					// by the particle's width and height before SetVtxPos builds the quad.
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
		/// FRAME_UNPLAY in a slot's frame marks it free, and Ptcl starts with that value.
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
		/// use_count tracks live slots, and idx_top is the block's first vertex.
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
