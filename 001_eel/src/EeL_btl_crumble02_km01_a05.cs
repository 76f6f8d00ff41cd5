/*
 * Defines an effect script and one of its particle emitters. EeL_btl_crumble02_km01_a05 passes its
 * embedded architecture data to base._init, and its O method builds the particle object for each
 * index 0 to 3. EeL_btl_crumble02_km01_a05p0 runs a 16-slot pool. Update calls EmitPtcl, which
 * spawns one particle every two frames into a free slot and then calls UpdatePtcl to age, move and
 * shrink each live particle and write its quad; Update then uploads vertices and UVs to the mesh.
 * Each particle flies outward from the emitter while also drifting along two vectors frozen in the
 * emitter's orientation at spawn.
 */
using UnityEngine;
using rhyme; // rymFXScript

namespace eel
{
	[AddComponentMenu( "EeL/EeL_btl_crumble02_km01_a05" )]
	public class EeL_btl_crumble02_km01_a05 : rymFXScript
	{
		private static string architecture = "BAMAAzEAAzEAAwACMQACMQACMQACMQAHZWZfcGllY2VfYQAHZWZfc21va2VfYQCBgFgCAAAeAAAAHgAAAAIAAAAAAIDAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAwAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAABDBmpmZPwAAQEFmKwAAAAAAAAAAAAAAAAAAECcAAJqZGT7NzEw+AAAAAAAAAADgLgEAqC8AAAAAAAAWTgAAECcAAJqZGT7NzEw+AAAAAAAAAAD4KgIAXCsAAAAAAAAAAAAAzcxMvmYrAAAAAAAA2w/JPwAAAADgLgEAqC8BAAAAAAAWTgAAECcAAM3MTD4AAAA/AAAAAAAAAAD4KgIAXCsAAAAAAEAAAIC/AADAP2YrAADbD8k/AAAAAAAAAADgLgIAqC8CAAAAAACoLwMAAAAAABZOAAAWTgAAsE8AADB1AAA=";
		/// <summary>
		/// The embedded architecture data is handed unchanged to base._init.
		/// </summary>
		protected override void IS() {
			base._init( architecture );
		}
		/// <summary>
		/// Factory for the effect's parts: indexes 0 to 3 map to the p0 to p3 classes, and any
		/// other index yields null.
		/// </summary>
		protected override rymFXObject O( int idx, object[] args ) {
			switch ( idx ) {
			case 0:
				return new EeL_btl_crumble02_km01_a05p0();
			case 1:
				return new EeL_btl_crumble02_km01_a05p1();
			case 2:
				return new EeL_btl_crumble02_km01_a05p2();
			case 3:
				return new EeL_btl_crumble02_km01_a05p3();
			default:
				return null;
			}
		}
		public override uint GetStamp() {
			return 2014071712u;
		}
		public override string GetName() {
			return "EeL_btl_crumble02_km01_a05";
		}
	}
	class EeL_btl_crumble02_km01_a05p0 : rymFXParticle2Base
	{
		/// <summary>
		/// A single block of 16 slots whose quads start at vertex 0.
		/// </summary>
		private Block[] m_blocks = new Block[ 1 ];
		public EeL_btl_crumble02_km01_a05p0() : base( 0 ) {
		}
		public override void Init() {
			m_max_ptcl_num = (uint)15;
			var uv_param = new Vector2[ 4 ] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			base.InitMesh( 16, new Color( 0.502935f, 0.502935f, 0.502935f, 1.0f ) * m_plug.real_color, uv_param );
			for ( int idx = 0;idx < 1;idx++ ) {
				m_blocks[ idx ] = new Block( idx * (64) );
			}
		}
		public override void Update( Camera camera, float elapsed_frame ) {
			EmitPtcl( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		private void EmitPtcl( float elapsed_frame, float cur_frame, bool enable_skip ) {
			float effect_time = (cur_frame - m_plug.start);
			bool enable = (m_plug.IsEnable( cur_frame ));
			if ( enable && (base.CanEmit()) ) {
				// One particle is spawned for every 2 frames owed by m_emit_frame, so a large
				// elapsed_frame can spawn several in one call.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0.0f ) {
					Vector3 root_pos = m_plug.transform.position;
					// The emitter's world rotation and lossy scale are read once per emitting
					// frame and baked into each new particle's drift vectors fv0 and fv1.
					Quaternion root_rot = m_plug.transform.rotation;
					rymMatrix3x3 m;
					m = new rymMatrix3x3();
					m.FromQuaternion( ref root_rot );
					Vector3 bgv = m_plug.transform.lossyScale;
					// When the lossy scale is within 0.000001 of 1 on every axis, bgv.x is set to
					// float.MaxValue as a marker so the per-axis scale multiplies below are
					// skipped.
					if ( (Mathf.Abs( (1.0f - bgv.x) ) < 0.000001f && Mathf.Abs( (1.0f - bgv.y) ) < 0.000001f && Mathf.Abs( (1.0f - bgv.z) ) < 0.000001f) ) {
						bgv.x = float.MaxValue;
					}
					for ( ;(m_emit_frame <= 0.0f);m_emit_frame += 2.0f ) {
						float t = ((0.0f - m_emit_frame) + effect_time);
						float rate = (t / (m_plug.frame_num));
						float rel_next_emit = (0.0f - m_emit_frame);
						float life = (45.0f + m_rand.GetFloatSymmetry( 15.0f ));
						if ( (life >= rel_next_emit) ) {
							Ptcl ptcl = null;
							int px = m_find_x;
							int py = m_find_y;
							// All 16 slots of the single block are tried from the cursor; if none
							// is free, the spawn is dropped.
							int nx = (64 / 4);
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
								if ( ((++py) >= 1) ) {
									py = 0;
								}
							}
							// With one block, py always wraps back to 0 and px ends at 0, so each
							// search starts again at slot 0.
							m_find_x = px;
							m_find_y = py;
							if ( (ptcl == null) ) {
								continue;
							}
							ptcl.life = life;
							// A negative frame holds how late the particle is, and UpdatePtcl
							// turns it into that positive age on its first pass.
							ptcl.frame = (0.0f - rel_next_emit);
							ptcl.init_pos = root_pos;
							// fv0 is a constant per-frame drift and fv1 is an acceleration applied
							// as f(f+1)/2 in UpdatePtcl. Both are rotated into the emitter's
							// orientation at spawn and scaled by its lossy scale unless that scale
							// is 1.
							m.GetRotate( out ptcl.fv0, 0.000000f, 0.040000f, (-0.04f) );
							if ( (bgv.x != (float.MaxValue)) ) {
								ptcl.fv0.x *= bgv.x;
								ptcl.fv0.y *= bgv.y;
								ptcl.fv0.z *= bgv.z;
							}
							m.GetRotate( out ptcl.fv1, 0.000000f, (-0.002f), 0.000000f );
							if ( (bgv.x != (float.MaxValue)) ) {
								ptcl.fv1.x *= bgv.x;
								ptcl.fv1.y *= bgv.y;
								ptcl.fv1.z *= bgv.z;
							}
							ptcl.pos.x = m_rand.GetFloatSymmetry( 4.0f );
							ptcl.pos.y = m_rand.GetFloatSymmetry( 0.8f );
							ptcl.pos.z = 0.0f;
							float qrs = m_rand.GetFloatSymmetry( 6.283185f );
							rymUtil.QuaternionZXY( out ptcl.rot, qrs, 0.0f, 0.0f );
							// Direction is the normalised spawn offset, randomly turned on each
							// axis, so particles fly away from the centre. An offset of exactly
							// zero stays zero under Unity's Normalize, and such a particle only
							// drifts.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( 0.523599f ), m_rand.GetFloatSymmetry( 0.523599f ), m_rand.GetFloatSymmetry( 0.523599f ) );
							float scale_x = (0.25f + m_rand.GetFloatSymmetry( 0.125f ));
							float scale_y = (0.25f + m_rand.GetFloatSymmetry( 0.125f ));
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
							// Only bits 16 and 17 of unique are read; in UpdatePtcl they pick
							// mirroring in u and v.
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}
			UpdatePtcl( elapsed_frame );
		}
		/// <summary>
		/// Builds quads the same way as the emitter above: slots 15 down to 0, stopping after
		/// use_count live particles, with each one writing four vertices at idx_top + slot × 4.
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
									// A late spawn's negative frame becomes its positive age here.
									// That age is also used as the movement step, so the particle
									// catches up on distance it missed.
									f2 = (0.0f - f);
									ptcl.frame = f2;
								}
								// An expired particle clears its quad and frees its slot, still
								// counting toward nx so the scan can stop early.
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
								// Outward speed is fixed at 0.04 units per frame along the speed
								// direction.
								f2 = (0.04f * f2);
								ptcl.pos.x = (ptcl.pos.x + (ptcl.speed.x * f2));
								ptcl.pos.y = (ptcl.pos.y + (ptcl.speed.y * f2));
								ptcl.pos.z = (ptcl.pos.z + (ptcl.speed.z * f2));
							}
							else {
								float t = ptcl.frame;
								rate = (t / (ptcl.life));
							}
							// Orientation never changes after spawn.
							target_rot = ptcl.rot;
							{
								float f;
								float rate2 = rate;
								rate2 = (rate2 * rate2);
								// Size falls with rate squared to 20% at end of life; at rate 0.5
								// the factor is 1 - 0.8 × 0.25 = 0.8.
								f = (1.0f + (-0.8f * rate2));
								scale.x = ptcl.scale_x * f;
								scale.y = ptcl.scale_y * f;
							}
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
							// valid, then rotated by m and offset by root_pos to reach world
							// space.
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
								Vector3 fv2;
								float f = ptcl.frame;
								// Drift is added in world space after rotation as fv0 × f plus fv1
								// × f(f+1)/2. At f = 10, with unit scale and identity rotation,
								// fv0 adds (0, 0.4, -0.4) and fv1 adds 55 × -0.002 = -0.11 on y,
								// for a net y of 0.29.
								float x0 = (f * 0.5f * (f + 1.0f));
								fv2.x = (ptcl.fv0.x * f);
								fv2.y = (ptcl.fv0.y * f);
								fv2.z = (ptcl.fv0.z * f);
								root_scale.x = (root_scale.x + fv2.x);
								root_scale.y = (root_scale.y + fv2.y);
								root_scale.z = (root_scale.z + fv2.z);
								fv2.x = (ptcl.fv1.x * x0);
								fv2.y = (ptcl.fv1.y * x0);
								fv2.z = (ptcl.fv1.z * x0);
								root_scale.x = (root_scale.x + fv2.x);
								root_scale.y = (root_scale.y + fv2.y);
								root_scale.z = (root_scale.z + fv2.z);
							}
							base.Rot2VecBB( out m0, out m1, ref target_rot );
							// root_pos is removed again so the quad position is written relative
							// to the root.
							root_scale.x = (root_scale.x - root_pos.x);
							root_scale.y = (root_scale.y - root_pos.y);
							root_scale.z = (root_scale.z - root_pos.z);
							// The billboard axes are stretched by particle size times base scale
							// before SetVtxPos writes the quad.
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
							// Stops the slot scan once every particle counted in use_count has
							// been visited.
							if ( (--nx == 0) ) {
								break;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// A frame of float.MaxValue marks a free slot. fv0 and fv1 hold the spawn-time drift
		/// vectors in world orientation.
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
			public Vector3 fv0;
			public Vector3 fv1;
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
