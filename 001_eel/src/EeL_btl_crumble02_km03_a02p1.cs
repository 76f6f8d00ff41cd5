/*
 * Spawns and animates flat debris quads. While the plug is enabled and CanEmit allows, process
 * drains the emission timer in steps of 2 frames and places up to 6 particles per step into a pool
 * of 6 blocks of 16 slots. calc then ages and moves every live particle and rebuilds its 4
 * vertices in the shared arrays, which Update assigns to the mesh. Each particle starts on a flat
 * rectangle, moves outward along its jittered start direction, drifts along vectors taken from the
 * emitter rotation at spawn time, and shrinks over its life. The emission timer, the slot cursor
 * m_find_x/m_find_y and m_active_num persist between calls.
 */
using rhyme;
using System;
using UnityEngine;

namespace eel
{
	class EeL_btl_crumble02_km03_a02p1 : rymFXParticle2Base
	{
		class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value marks a particle spawned this
			/// update that still carries its emission backlog, which calc turns into its age on the
			/// next moving update.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x, scale_y;
			public uint unique;
			public Vector3 fv0;					// Initialize in binding straight-line motion.
			public Vector3 fv1;					// Initialize in acceleration motion.
		};
		/// <summary>
		/// A fixed group of 16 slots whose quads occupy consecutive vertices from idx_top;
		/// use_count lets calc skip empty blocks and stop scanning early.
		/// </summary>
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[InitCount];
			public Block(int idx)
			{
				idx_top = idx;
				for(int i=0; i<InitCount; i++) ptcls[i] = new Ptcl();
			}
		};
		/// <summary>
		/// 6 blocks of 16 slots give the 96 quads that Init requests from InitMesh.
		/// </summary>
		Block[] m_blocks = new Block[6];
		const int InitCount = 16;

		public EeL_btl_crumble02_km03_a02p1():base(1) { }

		public override void Init()
		{
			m_max_ptcl_num = 90;
			var uvs = new Vector2[]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh( 16*6, new Color(0.502935f,0.502935f,0.502935f,1f)*m_plug.real_color, uvs );
			// Block i owns vertices from i*64, four per slot, so block 2 slot 3 writes vertices
			// 140 to 143.
			for(int i=0; i<m_blocks.Length; i++) m_blocks[i] = new Block(i*InitCount*4);
		}
		public override void Update( Camera camera, float elapsed_frame )
		{
			// process must run first, because calc writes the vertex and UV data that these lines
			// push to the mesh.
			process( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void process( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float particle_time = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			if (enable && CanEmit())
			{
				// emitパーティクル
				m_emit_frame -= elapsed_frame;
				// Each pass of the loop below spends 2 frames of the timer; with the timer at 0
				// and elapsed_frame 5, it becomes -5, and bursts fire at backlogs 5, 3 and 1
				// before it rises to 1.
				if( m_emit_frame <= 0f )
				{
					var emitter_pos = m_plug.transform.position;
					var emitter_rot = m_plug.transform.rotation;
					var emitter_mat = new rymMatrix3x3(); emitter_mat.FromQuaternion( ref emitter_rot );
					var emitter_scl = m_plug.transform.lossyScale;
					// An x of float.MaxValue flags a unit scale, so the fv0 and fv1 scaling below
					// is skipped.
					if (Mathf.Abs(1f - emitter_scl.x) < 0.000001f && Mathf.Abs(1f - emitter_scl.y) < 0.000001f && Mathf.Abs(1f - emitter_scl.z) < 0.000001f) emitter_scl.x = float.MaxValue;
					while( m_emit_frame <= 0f )
					{
						float frame_rate = particle_time / m_plug.frame_num;
						{
							// ff is how many frames ago this burst should have fired; it becomes
							// the starting age of each particle in the burst.
							float ff=-m_emit_frame;
							for(int xx=6; xx>0; xx--)
							{
								// ff:frame
								// *** パーティクル基本情報 ***
								float life = 45f + m_rand.GetFloatSymmetry( 15f );
								// A particle whose backlog already exceeds its life would be dead
								// on arrival, so it is not placed.
								if( ff > life ) continue;
								// *** パーティクル情報 ***
								Ptcl pptcl = null;
								int x0=m_find_x, y0=m_find_y;
								// Scans at most all 96 slots from the cursor, wrapping from the
								// last block back to block 0; a slot is free when its frame is
								// float.MaxValue.
								for(int ll=6*InitCount; ll>0; )
								{
									Block pb = m_blocks[y0];
									for(; x0<InitCount; x0++, ll--)
									{
										if( pb.ptcls[x0].frame == float.MaxValue )
										{
											pptcl = pb.ptcls[x0];
											pb.use_count++;
											m_active_num++;
											m_find_x = x0 + 1; m_find_y = y0; ll = 0; break;
										}
									}
									x0=0; if( ++y0 >= 6 ) y0=0;
								}
								// This replaces the cursor set on a hit: after the inner break, x0
								// is reset to 0 and y0 advanced, so the next search begins at slot
								// 0 of the following block.
								m_find_x = x0; m_find_y = y0;
								// All 96 slots are in use, so this particle is dropped.
								if( pptcl == null ) continue;
								pptcl.life = life;
								// Stored negative so calc can recognise a new particle and age it
								// by exactly ff on its first moving update.
								pptcl.frame = -ff;
								pptcl.init_pos = emitter_pos;
								// *** パーティクル拡張情報 ***
								emitter_mat.GetRotate( out pptcl.fv0, 0, 0f + 0.04f, 0f - 0.04f );
								// fv0 (per-frame drift) and fv1 (acceleration) are rotated by the
								// emitter rotation captured now, so later emitter turns do not
								// change them; both are scaled by the lossy scale unless it is
								// unit.
								if( emitter_scl.x != float.MaxValue ) { pptcl.fv0.x *= emitter_scl.x; pptcl.fv0.y *= emitter_scl.y; pptcl.fv0.z *= emitter_scl.z; }
								emitter_mat.GetRotate( out pptcl.fv1, 0, 0f - 0.002f, 0f );
								if( emitter_scl.x != float.MaxValue ) { pptcl.fv1.x *= emitter_scl.x; pptcl.fv1.y *= emitter_scl.y; pptcl.fv1.z *= emitter_scl.z; }
							
								// 地面に直方体を配置する.
								pptcl.pos.x = m_rand.GetFloatSymmetry( 1.000f );
								pptcl.pos.y = m_rand.GetFloatSymmetry( 0.25f );
								pptcl.pos.z = 0f;
								// pptcl.posの向きはランダム.
								float deg = m_rand.GetFloatSymmetry( rymUtil.TWO_PI );
								rymUtil.QuaternionZXY( out pptcl.rot, deg, 0f, 0f );
								// Speed points from the rectangle centre to the start position, so
								// pieces spread outward; Unity's Normalize yields zero for a
								// near-zero position.
								pptcl.speed = pptcl.pos;
								pptcl.speed.Normalize();
								// 向きに誤差をつける.
								rymUtil.RotateZXY( ref pptcl.speed, m_rand.GetFloatSymmetry( rymUtil.PI_OF_6S ), m_rand.GetFloatSymmetry( rymUtil.PI_OF_6S ), m_rand.GetFloatSymmetry( rymUtil.PI_OF_6S ) );
								// Base width and height are drawn independently around 0.2.
								float sx = 0.2f + m_rand.GetFloatSymmetry( 0.125f );
								float sy = 0.2f + m_rand.GetFloatSymmetry( 0.125f );
								pptcl.scale_x = sx;
								pptcl.scale_y = sy;
								// Bits of unique later choose the UV mirroring for this quad.
								pptcl.unique = m_rand.GetUIntMax();
							}
						}
						m_emit_frame += 2f;
					}
				}

			}
			// calc runs on every update, even when emission is off, so existing particles keep
			// aging and rendering.
			calc( elapsed_frame );
		}
		void calc(float elapsed_frame)
		{
			Vector3 ofs, scl, zwork, rv, uv;
			Quaternion inv_rot;
			rymMatrix3x3 rot;
			bool use_emit_parent = GetTRS( out ofs, out inv_rot, out scl, out rot, out zwork, out rv, out uv );
			// With zero or negative elapsed time, particles are neither aged nor moved; only their
			// vertices are rebuilt.
			bool move = elapsed_frame > 0f;
			// *** すべてのブロックとパーティクルをUpdate ***
			Vector2 zero_uv = new Vector2( 0.0f, 0.0f );
			Vector2 one_uv = new Vector2( 1.0f, 1.0f );
			Vector2 u, v;
			Color c = new Color( m_plug.real_color.r*0.502935f, m_plug.real_color.g*0.502935f, m_plug.real_color.b*0.502935f, m_plug.real_color.a ); ;
			// Vertex colors are rewritten only when the plug or this effect requests a color
			// update.
			bool color_sw = m_plug.update_color || m_update_color;
			// Autoで参照するため.
			Quaternion q = new Quaternion();
			Vector3 quad_scale = new Vector3(1f,1f,1f);
			// 先に取っておく
			var UVs = m_uvs;
			var Colors = m_colors;
			foreach( Block pb in m_blocks )
			{
				// Blocks are null only before Init has filled m_blocks.
				if( pb == null ) break;
				if( pb.use_count <= 0 ) continue; 
				// count drops for each live particle visited, so the slot loop can stop once all
				// of them are handled.
				int count = pb.use_count;
				var ptcls = pb.ptcls;
				for(int i=InitCount-1; i>=0; i--)
				{
					Ptcl pt = ptcls[i];
					if( pt.frame == float.MaxValue ) continue;
					int vtx_top = pb.idx_top + (i*4);

					// ライフチェック.
					float dt, life;
					if( move )
					{
						// For a just-spawned particle (negative frame), the age jumps to the
						// backlog ff, and that backlog is this step's dt instead of elapsed_frame.
						if( pt.frame >= 0 ) { dt = elapsed_frame; pt.frame += dt; }
						else { dt = -pt.frame; pt.frame = dt; }
						// An expired particle has its quad cleared and its slot returned to the
						// pool by resetting frame to float.MaxValue.
						if( pt.frame > pt.life ) 
						{ 
							ClearVtx( vtx_top );
							pt.frame = float.MaxValue; pb.use_count--; m_active_num--;
							if( --count <= 0) break;
							continue; 
						}
						life = pt.frame;
						// Outward travel is 0.04 units per frame along the unit speed vector.
						dt = 0.04f*dt;
						pt.pos.x += pt.speed.x * dt;
						pt.pos.y += pt.speed.y * dt;
						pt.pos.z += pt.speed.z * dt;
					}
					else { life = pt.frame; }
					// rate is the squared life fraction, so shrinking starts slowly and speeds up
					// near the end.
					float rate = life / pt.life; rate *= rate;
					q = pt.rot;

					// The quad goes from 1 to 0.2 of its base size; at half life, rate is 0.25 and
					// the factor 0.8.
					float quad_v0, quad_v1;
					// 規定サイズより徐々に小さくなる.
					quad_v0 = 1f + ((-0.8f)*rate);
					quad_v1 = 1f + ((-0.8f)*rate);
					quad_scale.x = (pt.scale_x*quad_v0 );
					quad_scale.y = (pt.scale_y*quad_v1 );
					// CrossFadeの差分時に正面だけはズレなく見えるように UVを反転させておく
					if( ( pt.unique & 0x00000001u << 16 ) == (uint)0 ) { u.x = one_uv.x; v.x = zero_uv.x; } else { u.x = zero_uv.x; v.x = one_uv.x; }
					if( ( pt.unique & 0x00000001u << 17 ) == (uint)0 ){ u.y = one_uv.y; v.y = zero_uv.y; } else { u.y = zero_uv.y; v.y = one_uv.y; }
					// ポジションを反映.
					if( use_emit_parent )
					{
						// When GetTRS reports an emit parent, the local position is scaled by the
						// emitter scale before rotation.
						zwork.x = pt.pos.x * scl.x;
						zwork.y = pt.pos.y * scl.y;
						zwork.z = pt.pos.z * scl.z;
					}
					else zwork = pt.pos;
					rot.GetRotate( out zwork, ref zwork );
					zwork.x += ofs.x; zwork.y += ofs.y; zwork.z += ofs.z;

					// 描画回転のある直進
					{
						// The drift uses the total age rather than dt: at frame 10, the
						// acceleration term is 10*0.5*11 = 55 times fv1, giving -0.11 for its
						// -0.002 component.
						float tt = pt.frame;
						zwork.x += tt * pt.fv0.x;
						zwork.y += tt * pt.fv0.y;
						zwork.z += tt * pt.fv0.z;
						// + 運動
						float tta = tt*0.5f*( tt + 1f );
						zwork.x += tta * pt.fv1.x;
						zwork.y += tta * pt.fv1.y;
						zwork.z += tta * pt.fv1.z;
					}

					Rot2VecBB( out rv, out uv, ref q );

					// The offset added earlier is removed again, so SetVtxPos receives a position
					// relative to ofs.
					zwork.x -= ofs.x; zwork.y -= ofs.y; zwork.z -= ofs.z;
					// エミッタースケール反映(AutoScaleが適用されてる)
					float rv_ = quad_scale.x*scl.x;
					float uv_ = quad_scale.y*scl.y;
					// The billboard side vectors from Rot2VecBB are scaled by the particle's quad
					// size and the emitter scale.
					rv.x *= rv_; rv.y *= rv_; rv.z *= rv_;
					uv.x *= uv_; uv.y *= uv_; uv.z *= uv_;

					SetVtxPos( vtx_top, ref zwork, ref rv, ref uv );
					SetVtxUV( UVs, vtx_top, ref u, ref v );
					if( color_sw ) SetVtxColor( Colors, vtx_top, ref c );
					if( --count <= 0) break;
				}
			}
		}
	}
}
