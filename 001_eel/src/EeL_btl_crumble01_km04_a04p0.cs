/*
 * Two billboard particle emitters, p0 and p1, built on rymFXParticle2Base. Each Update runs Emit,
 * which spawns batches into a fixed pool of slots and then calls UpdateParticles to age, retire
 * and lay out every live particle as a four-vertex quad; only after that does Update assign
 * m_verts and m_uvs to m_mesh. Slots sit in 16-slot Blocks, and a slot is free when its frame
 * equals float.MaxValue. The cursor m_find_x/m_find_y marks where the next free-slot search
 * begins. p0 spawns 10 particles every 30 frames from one block and fades them through grey, while
 * p1 spawns 4 every 2 frames across four blocks, steps through a 4×4 texture grid and drifts each
 * particle along a curved path fixed at spawn.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel {
	//--------

	internal class EeL_btl_crumble01_km04_a04p0 : rymFXParticle2Base {
		/// <summary>
		/// One pool slot. frame doubles as the free flag: float.MaxValue marks an unused slot, and
		/// a negative value marks a particle spawned with overshoot that has not been updated yet.
		/// Otherwise frame counts the frames lived against life. w0..w3 are start/end pairs for the
		/// width and height curves.
		/// </summary>
		private class Ptcl {
			public Vector3 pos;					//   位置
			public Vector3 init_pos;			//   初期位置
			public float life;					//   寿命
			public Vector3 speed;				//   速度
			public Quaternion rot;				//   回転
			public float scale_x;				//   スケールX
			public float scale_y;				//   スケールY
			public uint unique;					//   ユニーク
			public float w0;					//   補間係数0
			public float w1;					//   補間係数1
			public float w2;					//   補間係数2
			public float w3;					//   補間係数3
			public float w4;					//   補間係数4
			public float w5;					//   補間係数5
			public float frame = float.MaxValue;	//  経過フレーム数
		}

		/// <summary>
		/// Sixteen slots plus use_count, the number of live slots, which lets UpdateParticles skip
		/// empty blocks and stop once every live one has been visited. idx_top is the block's first
		/// vertex index, 64 per block because each particle owns four vertices.
		/// </summary>
		private class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];			// パーティクル

			public Block( int idx ) {
				idx_top = idx;
				for ( int i = 0; i < 16; i++ ) {
					ptcls[i] = new Ptcl();
				}
			}
		}

		/// <summary>
		/// A single block, so p0 holds at most 16 live particles at once.
		/// </summary>
		private Block[] m_blocks = new Block[1];

		//================================================================
		//		コンストラクタ
		//================================================================

		public EeL_btl_crumble01_km04_a04p0() : base( 0 ) {
		}

		//================================================================
		//		初期化
		//================================================================

		public override void Init() {
			m_max_ptcl_num = 10;

			Vector2[] uvs = new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			// The mesh is sized for 16 quads, one per slot of the single block. The blocks must
			// exist before the first Update, because Emit indexes m_blocks directly.
			base.InitMesh( 16, new Color( 1, 1, 1, 1 ) * m_plug.real_color, uvs );

			for ( int i = 0; i < 1; i++ ) {
				m_blocks[i] = new Block( i * 64 );
			}
		}

		//================================================================
		//		更新処理
		//================================================================

		public override void Update( Camera camera, float elapsed_frame ) {
			// Emit also runs UpdateParticles, so the vertex and UV arrays are filled before they
			// are assigned to the mesh below.
			Emit( elapsed_frame, m_fx.GetCurFrame(), enable_skip:true );

			m_mesh.vertices = m_verts;
			m_mesh.uv		= m_uvs;
		}

		//================================================================
		//		発生処理
		//================================================================

		private void Emit( float elapsed_frame, float cur_frame, bool enable_skip=false ) {
			float prog_frame_num = (cur_frame) - m_plug.start;
			bool enable			 = m_plug.IsEnable( cur_frame );

			// Emission only counts down while the plug is enabled at cur_frame and CanEmit allows
			// it. Particles that are already alive are still updated in either case.
			if( enable && CanEmit() ) {
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ) {
					Vector3		p0pos = m_plug.transform.position;
					
					// m_emit_frame is the countdown to the next batch. Each pass spawns one batch
					// and adds the 30-frame interval, so a large elapsed_frame can produce several
					// batches. Example: countdown 5 and elapsed 40 gives -35, then batches with
					// overshoot 35 and 5, leaving 25.
					while( m_emit_frame <= 0 ) {
						float		frame01	= prog_frame_num / m_plug.frame_num;

						int			count		= 10;
						// overshoot is how many frames ago this batch should have fired, and its
						// particles start already that old.
						float		overshoot	= -m_emit_frame;

						while( count > 0 ) {
							// Lifetime in frames is 30 plus GetFloatSymmetry(15).
							float	life	= 30.0f + m_rand.GetFloatSymmetry( 15.0f );

							// A particle whose whole life already lies inside the skipped interval
							// is never spawned. It still counts toward count.
							if( overshoot <= life ) {
								Ptcl	m	= null;
								int idx_x	= m_find_x;
								int idx_y	= m_find_y;
								// Free-slot search from the cursor, checking at most 16 slots (the
								// whole pool) and wrapping over blocks. If no slot is free, m
								// stays null and this particle is dropped.
								for ( int i = 16; i > 0; ) {
									Block block = m_blocks[idx_y];
									while ( idx_x < 16 ) {
										if ( block.ptcls[idx_x].frame == float.MaxValue ) {
											m = block.ptcls[idx_x];
											++block.use_count;
											++m_active_num;
											m_find_x	= idx_x + 1;
											m_find_y	= idx_y;
											i			= 0;
											break;
										}
										++idx_x;
										--i;
									}
									idx_x = 0;
									if ( ++idx_y >= 1 ) {
										idx_y = 0;
									}
								}
								// These overwrite the values set on success. idx_x was reset to 0
								// and idx_y advanced, so the next search starts at slot 0 of the
								// block after the last one scanned, which here is always block 0.
								m_find_x = idx_x;
								m_find_y = idx_y;

								if( m != null ) {
									//--------
									m.life		= life;
									// A negative frame flags an unaged spawn; on its first pass
									// UpdateParticles turns -overshoot into an age of overshoot.
									m.frame		= -overshoot;
									m.init_pos	= p0pos;
									//--------
									m.pos.x		= m_rand.GetFloatSymmetry( 1.75f );
									m.pos.y		= m_rand.GetFloatSymmetry( 0.10f );
									m.pos.z		= 0.0f;
									float rz	= m_rand.GetFloatSymmetry( 6.283185f );
									rymUtil.QuaternionZXY( out m.rot, rz, 0.0f, 0.0f );
									// Direction starts as local up (0,1,0) and is then tilted by
									// random Z, X and Y angles, each from GetFloatSymmetry of 30
									// degrees.
									m.speed.x	= 0.0f;
									m.speed.y	= 1.0f;
									m.speed.z	= 0.0f;
									rymUtil.RotateZXY( ref m.speed, m_rand.GetFloatSymmetry( 30.0f*(float)(Math.PI/180.0f) ), m_rand.GetFloatSymmetry( 30.0f*(float)(Math.PI/180.0f) ), m_rand.GetFloatSymmetry( 30.0f*(float)(Math.PI/180.0f) ) );
									// Base width and height are around 0.75 and are randomized
									// independently.
									float s0	= 0.75f*1.0f + m_rand.GetFloatSymmetry( 0.125f );
									float s1	= 0.75f*1.0f + m_rand.GetFloatSymmetry( 0.125f );
									m.scale_x	= s0;
									m.scale_y	= s1;
									// Bits 16 and 17 of unique later choose the UV mirroring.
									m.unique	= m_rand.GetUIntMax();
									//--------
									float	c1	= m_rand.GetFloatSymmetry( 0.20f );
									m.w0		= 1.0f;
									m.w1		= 1.2f + c1;
									m.w2		= 1.0f;
									m.w3		= 1.2f + c1;
									m.w4		= 1.0f;
									m.w5		= 1.0f + c1;
								}
							}
							--count;
						}
						m_emit_frame += 30;
					}
				}
			}

			UpdateParticles( elapsed_frame );
		}

		//================================================================
		//		パーティクル
		//================================================================

		private void UpdateParticles( float elapsed_frame ) {
			//--------
			Vector3		base_pos, base_scale, tpos, vec_u, vec_v;
			Quaternion	base_rot;
			rymMatrix3x3 rotmat;
			// GetTRS supplies the emitter's current position, scale and rotation matrix.
			// is_scaling says whether base_scale must be applied to local positions.
			bool		is_scaling	= GetTRS( out base_pos, out base_rot, out base_scale, out rotmat, out tpos, out vec_u, out vec_v );
			//--------
			bool		enable_frame_progress	= (elapsed_frame > 0);
			//--------
			Vector2		UV0 = new Vector2( 0.0f, 0.0f );
			Vector2		UV1 = new Vector2( 1.0f, 1.0f );
			Vector2		uv0 = new Vector2();
			Vector2		uv1 = new Vector2();
			//--------
			Color		color0	= m_plug.real_color;
			Color		color	= new Color();
			m_update_color = true;
			//--------
			Quaternion	rot = new Quaternion();
			Vector3		size = new Vector3( 1.0f, 1.0f, 1.0f );
			//--------
			Vector2[]	btoUVs		= m_uvs;
			Color[]		btoColors	= m_colors;
			//--------
			foreach ( Block block in m_blocks ) {
				if ( block == null ) {
					break;
				}
				// count holds the block's live particles so the loop can stop after the last one.
				if ( block.use_count > 0 ) {
					int count = block.use_count;
					for ( int i = 16-1; i >= 0; i-- ) {
						Ptcl m	= block.ptcls[i];
						if ( m.frame != float.MaxValue ) {
							//--------
							int vidx = block.idx_top + (i << 2);
							//--------
							float	frame01;

							if ( enable_frame_progress ) {
								float	elap;
								// A negative frame belongs to a particle spawned with overshoot.
								// It takes that overshoot as both its age and its movement step,
								// instead of elapsed_frame.
								if ( m.frame >=0 ) {
									elap = elapsed_frame;
									m.frame += elap;
								}
								else {
									elap = -m.frame;
									m.frame = elap;
								}

								// On expiry the quad is cleared, the slot is freed by resetting
								// frame to float.MaxValue, and both counters drop. --count still
								// runs so the early exit stays correct.
								if ( m.frame > m.life ) {
									ClearVtx( vidx );
									m.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									if ( --count == 0 ) {
										break;
									}
									continue;
								}

								frame01 = m.frame / m.life;

								// Movement is speed × elapsed frames × 0.01, so 10 frames moves
								// 0.1 along the unit direction.
								elap *= 0.01f;
								m.pos.x += m.speed.x * elap;
								m.pos.y += m.speed.y * elap;
								m.pos.z += m.speed.z * elap;
							}
							else {
								frame01 = m.frame / m.life;
							}
							//--------
							rot = m.rot;
							float	k, k2, k3;
							
							// Sizes ease in with the square of life progress. At frame01 0.5 and
							// c1 0, k = 1 + 0.2 × 0.25 = 1.05.
							float k0 = frame01;
							k0 = k0 * k0;
							k = m.w0 + (m.w1-m.w0) * k0;
							k2 = m.w2 + (m.w3-m.w2) * k0;
							k3 = m.w4 + (m.w5-m.w4) * k0;

							size.x = m.scale_x * k;
							size.y = m.scale_y * k2;
							//--------
							float	r, g, b;
							float	t0;
							
							// Grey ramp: constant 0.503 for the first quarter of life, linear down
							// to 0.252 by the half, then linear to 0 at the end. The result
							// multiplies the plug color.
							t0 = frame01;
							if ( t0 < 0.25f ) {
								t0 = t0 * 4.0f;
								r = 0.502935f;
								g = 0.502935f;
								b = 0.502935f;
							}
							else if ( t0 < 0.5f ) {
								t0 = (t0-0.25f) * 4.0f;
								r = 0.502935f + -0.250489f * t0;
								g = 0.502935f + -0.250489f * t0;
								b = 0.502935f + -0.250489f * t0;
							}
							else {
								t0 = (t0-0.5f) * 2.0f;
								r = 0.252446f + -0.252446f * t0;
								g = 0.252446f + -0.252446f * t0;
								b = 0.252446f + -0.252446f * t0;
							}

							color.r = color0.r * r;
							color.g = color0.g * g;
							color.b = color0.b * b;
							
							float	a;
							// Alpha rises linearly from 0.252 to 1 over the first quarter, then
							// falls as 1 − ((frame01 − 0.25)/0.75)². For example, frame01 0.625
							// gives 0.75.
							t0 = frame01;
							if ( t0 < 0.25f ) {
								t0 = t0 * 4;
								a = 0.252446f + -(0.252446f - 1) * t0;
							}
							else {
								t0	= (t0-0.25f) * (1.0f/0.75f);
								t0	= t0 * t0;
								a	= (1.0f - t0) * 1.0f;
							}

							color.a = color0.a * a;
							//--------
							if ( ( m.unique & (1<<16) ) == 0 ) {
								uv0.x = UV1.x; uv1.x = UV0.x;
							}
							else {
								uv0.x = UV0.x; uv1.x = UV1.x;
							}
							if ( ( m.unique & (1<<17) ) == 0 ) {
								uv0.y = UV1.y; uv1.y = UV0.y;
							}
							else {
								uv0.y = UV0.y; uv1.y = UV1.y;
							}
							//--------
							if ( is_scaling ) {
								tpos.x = m.pos.x * base_scale.x;
								tpos.y = m.pos.y * base_scale.y;
								tpos.z = m.pos.z * base_scale.z;
							}
							else {
								tpos = m.pos;
							}
							rotmat.GetRotate( out tpos, ref tpos );
							tpos.x += base_pos.x;
							tpos.y += base_pos.y;
							tpos.z += base_pos.z;

							Vector3	vec_right, vec_upper;
							// Billboard axes come from the particle's Z rotation. They are
							// stretched by the animated size and by the emitter's x and y scale.
							base.Rot2VecBB( out vec_right, out vec_upper, ref rot );
							tpos.x -= base_pos.x;
							tpos.y -= base_pos.y;
							tpos.z -= base_pos.z;
							
							float ru, uu;
							ru = size.x * base_scale.x;
							uu = size.y * base_scale.y;
							
							vec_right.x = vec_right.x * ru;
							vec_right.y = vec_right.y * ru;
							vec_right.z = vec_right.z * ru;
							
							vec_upper.x = vec_upper.x * uu;
							vec_upper.y = vec_upper.y * uu;
							vec_upper.z = vec_upper.z * uu;
							
							base.SetVtxPos( vidx, ref tpos, ref vec_right, ref vec_upper );
							//--------
							SetVtxUV( btoUVs, vidx, ref uv0, ref uv1 );
							SetVtxColor( btoColors, vidx, ref color );
							//--------
							if ( --count == 0 ) {
								break;
							}
							//--------
						}
					}
				}
			}
		}
	}

	//----------------
	//----------------
	//----------------

	internal class EeL_btl_crumble01_km04_a04p1 : rymFXParticle2Base {
		/// <summary>
		/// Same slot layout as p0. fv0 and fv1 are the emitter-rotated constant drift and the
		/// per-frame change of that drift, both fixed at spawn.
		/// </summary>
		private class Ptcl {
			public Vector3 pos;						//   位置
			public Vector3 init_pos;				//   初期位置
			public float life;						//   寿命
			public Vector3 speed;					//   速度
			public Quaternion rot;					//   回転
			public float scale_x;					//   スケールX
			public float scale_y;					//   スケールY
			public uint unique;						//   ユニーク
			public Vector3 fv0;						//   定数ベクトル０
			public Vector3 fv1;						//   定数ベクトル１
			public float frame = float.MaxValue;	//  経過フレーム数
		}

		private class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];			// パーティクル

			public Block( int idx ) {
				idx_top = idx;
				for ( int i = 0; i < 16; i++ ) {
					ptcls[i] = new Ptcl();
				}
			}
		}

		/// <summary>
		/// Four blocks allow up to 64 live particles, using vertices 0 to 255.
		/// </summary>
		private Block[] m_blocks = new Block[4];

		//================================================================
		//		コンストラクタ
		//================================================================

		public EeL_btl_crumble01_km04_a04p1() : base( 1 ) {
		}

		//----------------
		private static Vector2[] ms_uvs = new Vector2[] {
			new Vector2(0.0f,  3.0f/4.0f),
			new Vector2(1.0f/4.0f,  3.0f/4.0f),
			new Vector2(2.0f/4.0f,  3.0f/4.0f),
			new Vector2(3.0f/4.0f,  3.0f/4.0f),
			new Vector2(0.0f,  2.0f/4.0f),
			new Vector2(1.0f/4.0f,  2.0f/4.0f),
			new Vector2(2.0f/4.0f,  2.0f/4.0f),
			new Vector2(3.0f/4.0f,  2.0f/4.0f),
			new Vector2(0.0f,  1.0f/4.0f),
			new Vector2(1.0f/4.0f,  1.0f/4.0f),
			new Vector2(2.0f/4.0f,  1.0f/4.0f),
			new Vector2(3.0f/4.0f,  1.0f/4.0f),
			new Vector2(0.0f,  0.0f/4.0f),
			new Vector2(1.0f/4.0f,  0.0f/4.0f),
			new Vector2(2.0f/4.0f,  0.0f/4.0f),
			new Vector2(3.0f/4.0f,  0.0f/4.0f),
		};
		//----------------

		//================================================================
		//		初期化
		//================================================================

		public override void Init() {
			m_max_ptcl_num = 60;

			Vector2[] uvs = new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			// The mesh is sized for 64 quads, one per slot across the four blocks.
			base.InitMesh( 64, new Color( 1, 1, 1, 1 ) * m_plug.real_color, uvs );

			for ( int i = 0; i < 4; i++ ) {
				m_blocks[i] = new Block( i * 64 );
			}
		}

		//================================================================
		//		更新処理
		//================================================================

		public override void Update( Camera camera, float elapsed_frame ) {
			Emit( elapsed_frame, m_fx.GetCurFrame(), enable_skip:true );

			m_mesh.vertices = m_verts;
			m_mesh.uv		= m_uvs;
		}

		//================================================================
		//		発生処理
		//================================================================

		private void Emit( float elapsed_frame, float cur_frame, bool enable_skip=false ) {
			float prog_frame_num = (cur_frame) - m_plug.start;
			bool enable			 = m_plug.IsEnable( cur_frame );

			if( enable && CanEmit() ) {
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ) {
					Vector3		p0pos = m_plug.transform.position;
					Quaternion	p0rot = m_plug.transform.rotation;
					rymMatrix3x3 p0mat = new rymMatrix3x3();

					p0mat.FromQuaternion( ref p0rot );

					Vector3		p0sca = m_plug.transform.lossyScale;
					// ignore0 is true when lossyScale is within 1e-6 of 1 on every axis; in that
					// case the drift vectors stay unscaled.
					bool		ignore0 = (Mathf.Abs(1.0f - p0sca.x) < 0.000001f && Mathf.Abs(1.0f - p0sca.y) < 0.000001f && Mathf.Abs(1.0f - p0sca.z) < 0.000001f);
					if ( ignore0 ) {
						p0sca.x = float.MaxValue;
					}

					// The interval is 2 frames with 4 particles per batch. Example: countdown 1
					// and elapsed 5 gives batches with overshoot 4, 2 and 0, leaving 2.
					while( m_emit_frame <= 0 ) {
						float		frame01	= prog_frame_num / m_plug.frame_num;

						int			count		= 4;
						float		overshoot	= -m_emit_frame;

						while( count > 0 ) {
							// Lifetime in frames is 45 plus GetFloatSymmetry(15).
							float	life	= 45.0f + m_rand.GetFloatSymmetry( 15.0f );

							if( overshoot <= life ) {
								Ptcl	m	= null;
								int idx_x	= m_find_x;
								int idx_y	= m_find_y;
								// Same cursor search as in p0, now over up to 64 slots across 4
								// blocks. When the pool is full, the particle is dropped.
								for ( int i = 64; i > 0; ) {
									Block block = m_blocks[idx_y];
									while ( idx_x < 16 ) {
										if ( block.ptcls[idx_x].frame == float.MaxValue ) {
											m = block.ptcls[idx_x];
											++block.use_count;
											++m_active_num;
											m_find_x	= idx_x + 1;
											m_find_y	= idx_y;
											i			= 0;
											break;
										}
										++idx_x;
										--i;
									}
									idx_x = 0;
									if ( ++idx_y >= 4 ) {
										idx_y = 0;
									}
								}
								m_find_x = idx_x;
								m_find_y = idx_y;

								if( m != null ) {
									//--------
									m.life		= life;
									m.frame		= -overshoot;
									m.init_pos	= p0pos;
									//--------
									m.pos.x		= m_rand.GetFloatSymmetry( 1.75f );
									m.pos.y		= m_rand.GetFloatSymmetry( 0.10f );
									m.pos.z		= 0.0f;

									// fv0 is the emitter rotation applied to (0, 0.04, -0.04), the
									// drift per frame. fv1 is the rotation applied to (0, -0.002,
									// 0), the per-frame change of that drift.
									p0mat.GetRotate(out m.fv0, 0.0f, 0.04f*1.0f, -0.04f*1.0f );
									if ( ! ignore0 ) {
										m.fv0.x *= p0sca.x;
										m.fv0.y *= p0sca.y;
										m.fv0.z *= p0sca.z;
									}

									p0mat.GetRotate( out m.fv1, 0.0f, -0.002f*1.0f, 0.0f );
									if ( ! ignore0 ) {
										m.fv1.x *= p0sca.x;
										m.fv1.y *= p0sca.y;
										m.fv1.z *= p0sca.z;
									}
									float rz	= m_rand.GetFloatSymmetry( 6.283185f );
									rymUtil.QuaternionZXY( out m.rot, rz, 0.0f, 0.0f );
									// The particle flies outward from the spawn centre: its
									// direction is the normalized spawn offset, then jittered by
									// up to 30 degrees per axis.
									m.speed		= m.pos;
									m.speed.Normalize();

									rymUtil.RotateZXY( ref m.speed, m_rand.GetFloatSymmetry( 30.0f*(float)(Math.PI/180.0f) ), m_rand.GetFloatSymmetry( 30.0f*(float)(Math.PI/180.0f) ), m_rand.GetFloatSymmetry( 30.0f*(float)(Math.PI/180.0f) ) );
									// Base width and height are around 0.2.
									float s0	= 0.2f*1.0f + m_rand.GetFloatSymmetry( 0.125f );
									float s1	= 0.2f*1.0f + m_rand.GetFloatSymmetry( 0.125f );
									m.scale_x	= s0;
									m.scale_y	= s1;
									m.unique	= m_rand.GetUIntMax();
									//--------
								}
							}
							--count;
						}
						m_emit_frame += 2;
					}
				}
			}

			UpdateParticles( elapsed_frame );
		}

		//================================================================
		//		パーティクル
		//================================================================

		private void UpdateParticles( float elapsed_frame ) {
			//--------
			Vector3		base_pos, base_scale, tpos, vec_u, vec_v;
			Quaternion	base_rot;
			rymMatrix3x3 rotmat;
			bool		is_scaling	= GetTRS( out base_pos, out base_rot, out base_scale, out rotmat, out tpos, out vec_u, out vec_v );
			//--------
			bool		enable_frame_progress	= (elapsed_frame > 0);
			//--------
			Vector2		UV0 = new Vector2( 0.0f, 0.0f );
			Vector2		UV1 = new Vector2( 1.0f, 1.0f );
			Vector2		uv0 = new Vector2();
			Vector2		uv1 = new Vector2();
			//--------
			Color		color0	= new Color( m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a );
			bool		enable_update = m_plug.update_color || m_update_color;
			//--------
			Quaternion	rot = new Quaternion();
			Vector3		size = new Vector3( 1.0f, 1.0f, 1.0f );
			//--------
			Vector2[]	btoUVs		= m_uvs;
			Color[]		btoColors	= m_colors;
			//--------
			foreach ( Block block in m_blocks ) {
				if ( block == null ) {
					break;
				}
				if ( block.use_count > 0 ) {
					int count = block.use_count;
					for ( int i = 16-1; i >= 0; i-- ) {
						Ptcl m	= block.ptcls[i];
						if ( m.frame != float.MaxValue ) {
							//--------
							int vidx = block.idx_top + (i << 2);
							//--------
							float	frame01;

							if ( enable_frame_progress ) {
								float	elap;
								if ( m.frame >=0 ) {
									elap = elapsed_frame;
									m.frame += elap;
								}
								else {
									elap = -m.frame;
									m.frame = elap;
								}

								if ( m.frame > m.life ) {
									ClearVtx( vidx );
									m.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									if ( --count == 0 ) {
										break;
									}
									continue;
								}

								frame01 = m.frame / m.life;

								// The outward step is speed × elapsed frames × 0.04.
								elap *= 0.04f;
								m.pos.x += m.speed.x * elap;
								m.pos.y += m.speed.y * elap;
								m.pos.z += m.speed.z * elap;
							}
							else {
								frame01 = m.frame / m.life;
							}
							//--------
							rot = m.rot;
							float	k, k2;

							float k0 = frame01;
							k0 = k0 * k0;
							// Both sides shrink from 1 to 0.2 with the square of progress. At
							// frame01 0.5, k = 1 − 0.8 × 0.25 = 0.8.
							k = 1.0f + -(1.0f-0.2f) * k0;
							k2 = 1.0f + -(1.0f-0.2f) * k0 * 1.0f;

							size.x = m.scale_x * k;
							size.y = m.scale_y * k2;
							//--------
							if ( ( m.unique & (1<<16) ) == 0 ) {
								uv0.x = UV1.x; uv1.x = UV0.x;
							}
							else {
								uv0.x = UV0.x; uv1.x = UV1.x;
							}
							if ( ( m.unique & (1<<17) ) == 0 ) {
								uv0.y = UV1.y; uv1.y = UV0.y;
							}
							else {
								uv0.y = UV0.y; uv1.y = UV1.y;
							}
							//--------
							float	t0 = m.frame * (1.0f/16.0f);
							if ( t0 > 1.0f ) {
								t0 %= 1.0f;
							}
							uint	idx = (uint)(15.999f * t0);

							// The quarter-wide cell range keeps the mirroring chosen above.
							// Mirrored U runs from cell.x+0.25 down to cell.x, otherwise from
							// cell.x up to cell.x+0.25; V works the same way.
							if ( ( m.unique & (1<<16) ) == 0 ) {
								uv0.x = uv0.x - (1.0f - ms_uvs[idx].x) + 1.0f/4.0f;
								uv1.x = uv0.x - 1.0f/4.0f;
							}
							else {
								uv0.x = uv0.x + ms_uvs[idx].x;
								uv1.x = uv0.x + 1.0f/4.0f;
							}
							if ( ( m.unique & (1<<17) ) == 0 ) {
								uv0.y = uv0.y - (1.0f - ms_uvs[idx].y) + 1.0f/4.0f;
								uv1.y = uv0.y - 1.0f/4.0f;
							}
							else {
								uv0.y = uv0.y + ms_uvs[idx].y;
								uv1.y = uv0.y + 1.0f/4.0f;
							}
							//--------
							if ( is_scaling ) {
								tpos.x = m.pos.x * base_scale.x;
								tpos.y = m.pos.y * base_scale.y;
								tpos.z = m.pos.z * base_scale.z;
							}
							else {
								tpos = m.pos;
							}
							rotmat.GetRotate( out tpos, ref tpos );
							tpos.x += base_pos.x;
							tpos.y += base_pos.y;
							tpos.z += base_pos.z;

							// Drift is closed-form: frame × fv0 plus frame(frame+1)/2 × fv1, the
							// sum of a velocity that gains fv1 each frame. At frame 10 with no
							// rotation, y gains 0.4 − 0.11 = 0.29. It is added after rotmat, so it
							// keeps the orientation captured at spawn.
							float t1 = m.frame;
							tpos.x += t1 * m.fv0.x;
							tpos.y += t1 * m.fv0.y;
							tpos.z += t1 * m.fv0.z;

							t1 = m.frame;
							t1 = t1 * 0.5f * (t1 + 1.0f);
							tpos.x += t1 * m.fv1.x;
							tpos.y += t1 * m.fv1.y;
							tpos.z += t1 * m.fv1.z;

							Vector3	vec_right, vec_upper;
							base.Rot2VecBB( out vec_right, out vec_upper, ref rot );
							tpos.x -= base_pos.x;
							tpos.y -= base_pos.y;
							tpos.z -= base_pos.z;
							
							float ru, uu;
							ru = size.x * base_scale.x;
							uu = size.y * base_scale.y;
							
							vec_right.x = vec_right.x * ru;
							vec_right.y = vec_right.y * ru;
							vec_right.z = vec_right.z * ru;
							
							vec_upper.x = vec_upper.x * uu;
							vec_upper.y = vec_upper.y * uu;
							vec_upper.z = vec_upper.z * uu;
							
							base.SetVtxPos( vidx, ref tpos, ref vec_right, ref vec_upper );
							//--------
							SetVtxUV( btoUVs, vidx, ref uv0, ref uv1 );
							// Color is the unmodified plug color, rewritten only when the plug's
							// update_color or m_update_color requests it.
							if ( enable_update ) {
								SetVtxColor( btoColors, vidx, ref color0 );
							}
							//--------
							if ( --count == 0 ) {
								break;
							}
							//--------
						}
					}
				}
			}
		}
	}
}
