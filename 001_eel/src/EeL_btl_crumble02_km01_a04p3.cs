/*
 * Drives a pool of 32 billboard particles. Each frame Update calls EmitPtcl, which spawns
 * particles on a fixed two-frame cadence into free slots of the two Blocks. EmitPtcl then calls
 * UpdatePtcl, which ages, moves, spins and shrinks every live particle and writes its quad into
 * the base class's vertex, UV and colour arrays. Update then pushes those arrays to the mesh. A
 * slot is free while its frame equals float.MaxValue; Block.use_count and the base's m_active_num
 * count the live ones. The m_find_x/m_find_y cursor carries the slot search over from one spawn to
 * the next.
 */
using UnityEngine;
using rhyme; // rymFXScript

namespace eel
{
	class EeL_btl_crumble02_km01_a04p3 : rymFXParticle2Base
	{
		/// <summary>
		/// Two blocks of 16 slots each. Block index times 64 is the block's first vertex, since
		/// each slot owns four vertices (16 × 4 = 64).
		/// </summary>
		private Block[] m_blocks = new Block[ 2 ];
		public EeL_btl_crumble02_km01_a04p3() : base( 3 ) {
		}
		public override void Init() {
			m_max_ptcl_num = (uint)30;
			var uv_param = new Vector2[ 4 ] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			base.InitMesh( 32, new Color( 0.502935f, 0.502935f, 0.502935f, 1.0f ) * m_plug.real_color, uv_param );
			for ( int idx = 0;idx < 2;idx++ ) {
				m_blocks[ idx ] = new Block( idx * (64) );
			}
		}
		/// <summary>
		/// Emission and update both happen inside EmitPtcl, and the arrays are assigned to the mesh
		/// afterwards so this frame's vertex writes reach it.
		/// </summary>
		public override void Update( Camera camera, float elapsed_frame ) {
			EmitPtcl( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		private void EmitPtcl( float elapsed_frame, float cur_frame, bool enable_skip ) {
			float effect_time = (cur_frame - m_plug.start);
			bool enable = (m_plug.IsEnable( cur_frame ));
			if ( enable && (base.CanEmit()) ) {
				// m_emit_frame counts frames until the next spawn, and the loop emits one particle
				// for every 2 frames owed. Example: m_emit_frame 1 and elapsed 4 give -3, so
				// particles spawn with rel_next_emit 3 and then 1 before the counter reaches 1 and
				// the loop stops.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0.0f ) {
					Vector3 root_pos = m_plug.transform.position;
					for ( ;(m_emit_frame <= 0.0f);m_emit_frame += 2.0f ) {
						float t = ((0.0f - m_emit_frame) + effect_time);
						float rate = (t / (m_plug.frame_num));
						float rel_next_emit = (0.0f - m_emit_frame);
						float life = (90.0f + m_rand.GetFloatSymmetry( 30.0f ));
						// A particle whose life is shorter than how late it is would already be
						// dead, so it never takes a slot.
						if ( (life >= rel_next_emit) ) {
							Ptcl ptcl = null;
							int px = m_find_x;
							int py = m_find_y;
							// At most 32 slots (all of both blocks) are tried, starting at the
							// cursor and wrapping from block 1 back to block 0. If none is free,
							// ptcl stays null and this spawn is dropped.
							int nx = (64 / 2);
							while ( (nx > 0) ) {
								var blk = m_blocks[ py ];
								while ( (px < 16) ) {
									if ( (blk.ptcls[ px ].frame == (float.MaxValue)) ) {
										ptcl = blk.ptcls[ px ];
										blk.use_count++;
										m_active_num++;
										m_find_x = (px + 1);
										m_find_y = py;
										nx = 0;
										break;
									}
									px++;
									nx--;
								}
								px = 0;
								if ( ((++py) >= 2) ) {
									py = 0;
								}
							}
							// After the inner loop px is 0 and py has moved on to the next block
							// (wrapping to 0), so the next search starts at the beginning of that
							// block.
							m_find_x = px;
							m_find_y = py;
							if ( (ptcl == null) ) {
								continue;
							}
							ptcl.life = life;
							// A negative frame records how many frames late the particle is. On
							// its first pass UpdatePtcl turns this into that positive age instead
							// of adding elapsed_frame.
							ptcl.frame = (0.0f - rel_next_emit);
							ptcl.init_pos = root_pos;
							ptcl.pos.x = m_rand.GetFloatSymmetry( 2.5f );
							ptcl.pos.y = m_rand.GetFloatSymmetry( 0.5f );
							ptcl.pos.z = 0.0f;
							float qrs = m_rand.GetFloatSymmetry( 6.283185f );
							rymUtil.QuaternionZXY( out ptcl.rot, qrs, 0.0f, 0.0f );
							ptcl.speed.x = 0.0f;
							// Base direction of travel, turned by a small random rotation on each
							// axis below. Its per-frame magnitude comes from w0 and w1.
							ptcl.speed.y = (-0.173648f);
							ptcl.speed.z = (-0.984808f);
							rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( 0.174533f ), m_rand.GetFloatSymmetry( 0.174533f ), m_rand.GetFloatSymmetry( 0.174533f ) );
							float scale_x = (0.25f + m_rand.GetFloatSymmetry( 0.1f ));
							float scale_y = (0.25f + m_rand.GetFloatSymmetry( 0.1f ));
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
							ptcl.unique = m_rand.GetUIntMax();
							// w0 and w1 are the start and end speed factors. w2 and w3 are the
							// start and end spin angle added to rot over the life.
							ptcl.w0 = (0.12f + m_rand.GetFloatSymmetry( 0.03f ));
							ptcl.w1 = (0.04f + m_rand.GetFloatSymmetry( 0.01f ));
							ptcl.w2 = 0.0f;
							ptcl.w3 = m_rand.GetFloatSymmetry( 3.141593f );
						}
					}
				}
			}
			UpdatePtcl( elapsed_frame );
		}
		/// <summary>
		/// Walks each block's slots from 15 down to 0 and stops once use_count live particles have
		/// been handled. Each one builds a quad at vertex blk.idx_top + slot × 4.
		/// </summary>
		private void UpdatePtcl( float elapsed_frame ) {
			Vector3 root_pos;
			Vector3 root_scale;
			Vector3 base_scale;
			Quaternion root_rot;
			rymMatrix3x3 m;
			Vector3 m0;
			Vector3 m1;
			bool trs_valid = base.GetTRS( out root_pos, out root_rot, out base_scale, out m, out root_scale, out m0, out m1 );
			// With elapsed_frame zero or less, nothing ages or moves; quads are rebuilt from the
			// stored state at the current rate.
			bool playing = (elapsed_frame > 0.0f);
			var rect_l = new Vector2( 0.0f, 0.0f );
			var rect_r = new Vector2( 1.0f, 1.0f );
			var _uvl_ = new Vector2();
			var _uvr_ = new Vector2();
			Color color = new Color( m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a );
			bool update_color = (m_plug.update_color || m_update_color);
			var target_rot = new Quaternion();
			Vector3 scale = new Vector3( 1.0f, 1.0f, 1.0f );
			var m_uvs = base.m_uvs;
			var m_colors = base.m_colors;
			foreach ( var blk in m_blocks ) {
				if ( (blk == null) ) {
					break;
				}
				if ( (blk.use_count > 0) ) {
					int nx = blk.use_count;
					for ( int idx = 15;idx >= 0;idx-- ) {
						var ptcl = blk.ptcls[ idx ];
						if ( (ptcl.frame != (float.MaxValue)) ) {
							int vi = (blk.idx_top + (idx << 2));
							float rate;
							if ( (playing) ) {
								float f2;
								float f = ptcl.frame;
								if ( (f >= 0.0f) ) {
									f2 = elapsed_frame;
									ptcl.frame = (f + f2);
								}
								else {
									f2 = (0.0f - f);
									ptcl.frame = f2;
								}
								// An expired particle clears its quad and returns to the free
								// state. It still counts toward nx, so the scan can stop early.
								if ( (ptcl.frame > ptcl.life) ) {
									base.ClearVtx( vi );
									ptcl.frame = (float.MaxValue);
									blk.use_count--;
									m_active_num--;
									if ( (--nx == 0) ) {
										break;
									}
									continue;
								}
								float t = ptcl.frame;
								rate = (t / (ptcl.life));
								float rate2 = rate;
								rate2 = (rate2 * rate2);
								// Speed eases from w0 to w1 with rate squared. With w0 0.12, w1
								// 0.04 and rate 0.5 this gives 0.12 - 0.08 × 0.25 = 0.10 units per
								// frame along speed.
								f2 = ((ptcl.w0 + ((ptcl.w1 - ptcl.w0) * rate2)) * f2);
								ptcl.pos.x = (ptcl.pos.x + (ptcl.speed.x * f2));
								ptcl.pos.y = (ptcl.pos.y + (ptcl.speed.y * f2));
								ptcl.pos.z = (ptcl.pos.z + (ptcl.speed.z * f2));
							}
							else {
								float t = ptcl.frame;
								rate = (t / (ptcl.life));
							}
							{
								float f;
								// Spin angle moves linearly from w2 to w3 over the life and is
								// multiplied onto the particle's initial rot.
								f = (ptcl.w2 + ((ptcl.w3 - ptcl.w2) * rate));
								rymUtil.QuaternionZXY( out target_rot, f, 0.0f, 0.0f );
							}
							rymUtil.QuaternionMul( ref target_rot, ref ptcl.rot );
							{
								float f;
								float rate2 = rate;
								rate2 = (rate2 * rate2);
								// Size shrinks with rate squared to 40% at end of life; at rate
								// 0.5 the factor is 1 - 0.6 × 0.25 = 0.85.
								f = (1.0f + (-0.6f * rate2));
								scale.x = ptcl.scale_x * f;
								scale.y = ptcl.scale_y * f;
							}
							// Bits 16 and 17 of the random unique value decide whether the texture
							// is mirrored in u and in v.
							if ( ((ptcl.unique & 65536u) == 0) ) {
								_uvl_.x = rect_r.x;
								_uvr_.x = rect_l.x;
							}
							else {
								_uvl_.x = rect_l.x;
								_uvr_.x = rect_r.x;
							}
							if ( ((ptcl.unique & 131072u) == 0) ) {
								_uvl_.y = rect_r.y;
								_uvr_.y = rect_l.y;
							}
							else {
								_uvl_.y = rect_l.y;
								_uvr_.y = rect_r.y;
							}
							// The local position is scaled by the base scale when the TRS is
							// valid, then rotated by m and offset by root_pos to give a world
							// position.
							if ( (trs_valid) ) {
								root_scale.x = (ptcl.pos.x * base_scale.x);
								root_scale.y = (ptcl.pos.y * base_scale.y);
								root_scale.z = (ptcl.pos.z * base_scale.z);
							}
							else {
								root_scale = ptcl.pos;
							}
							m.GetRotate( out root_scale, ref root_scale );
							root_scale.x = (root_scale.x + root_pos.x);
							root_scale.y = (root_scale.y + root_pos.y);
							root_scale.z = (root_scale.z + root_pos.z);
							{
								Vector3 bgv;
								float f = ptcl.frame;
								// x0 = f(f+1)/2 is the sum of frames 1..f, so the 0.002 downward
								// drift per frame builds up like gravity. At f = 10, x0 = 55 and y
								// drops by 0.11.
								float x0 = (f * 0.5f * (f + 1.0f));
								bgv.x = x0 * 0.000000f;
								bgv.y = x0 * (-0.002f);
								bgv.z = x0 * 0.000000f;
								root_scale.x = (root_scale.x + bgv.x);
								root_scale.y = (root_scale.y + bgv.y);
								root_scale.z = (root_scale.z + bgv.z);
							}
							base.Rot2VecBB( out m0, out m1, ref target_rot );
							// root_pos is taken off again so the quad position is written relative
							// to the root.
							root_scale.x = (root_scale.x - root_pos.x);
							root_scale.y = (root_scale.y - root_pos.y);
							root_scale.z = (root_scale.z - root_pos.z);
							// The billboard axes from Rot2VecBB are stretched by particle size
							// times base scale before the quad is written.
							float v_scale_x = (scale.x * base_scale.x);
							float v_scale_y = (scale.y * base_scale.y);
							m0.x = (m0.x * v_scale_x);
							m0.y = (m0.y * v_scale_x);
							m0.z = (m0.z * v_scale_x);
							m1.x = (m1.x * v_scale_y);
							m1.y = (m1.y * v_scale_y);
							m1.z = (m1.z * v_scale_y);
							base.SetVtxPos( vi, ref root_scale, ref m0, ref m1 );
							rymFXParticle2Base.SetVtxUV( m_uvs, vi, ref _uvl_, ref _uvr_ );
							if ( (update_color) ) {
								rymFXParticle2Base.SetVtxColor( m_colors, vi, ref color );
							}
							if ( (--nx == 0) ) {
								break;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Per-slot particle state. A frame of float.MaxValue marks the slot free, and that is also
		/// its starting value.
		/// </summary>
		private class Ptcl {
			public float frame = (float.MaxValue);
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public float w0;
			public float w1;
			public float w2;
			public float w3;
		}
		/// <summary>
		/// A fixed group of 16 slots; idx_top is the first vertex index of the group's quads.
		/// </summary>
		private class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[ 16 ];
			public Block( int idx ) {
				idx_top = idx;
				for ( int i = 0;i < 16;i++ ) {
					ptcls[ i ] = new Ptcl();
				}
			}
		}
	}
}
