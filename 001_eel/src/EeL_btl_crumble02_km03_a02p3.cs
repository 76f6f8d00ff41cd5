/*
 * Spawns and animates flat debris quads. While the plug is enabled and CanEmit allows, process
 * spends the emission timer 2 frames at a time, placing up to 6 particles per step into 6 blocks
 * of 16 slots. calc then ages each live particle, moves it and rewrites its 4 vertices, and Update
 * assigns the arrays to the mesh. Particles start on a flat rectangle, move outward along a
 * jittered direction, drift and accelerate along emitter-oriented vectors fixed at spawn, and
 * shrink over their life. The timer, the free-slot cursor m_find_x/m_find_y and m_active_num
 * persist between calls.
 */
using rhyme;
using System;
using UnityEngine;

namespace eel
{
	class EeL_btl_crumble02_km03_a02p3 : rymFXParticle2Base
	{
		class Ptcl
		{
			/// <summary>
			/// float.MaxValue means the slot is free; a negative value means a new particle whose
			/// backlog calc will use as its first age.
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
		/// Sixteen slots whose quads sit in consecutive vertices from idx_top; use_count lets calc
		/// skip empty blocks and stop early.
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
		/// Six blocks of 16 give the 96 quads requested from InitMesh.
		/// </summary>
		Block[] m_blocks = new Block[6];
		const int InitCount = 16;

		public EeL_btl_crumble02_km03_a02p3():base(3) { }

		public override void Init()
		{
			m_max_ptcl_num = 90;
			var uvs = new Vector2[]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh( 16*6, new Color(0.502935f,0.502935f,0.502935f,1f)*m_plug.real_color, uvs );
			// Block i starts at vertex i*64, four vertices per slot; block 1 slot 5 uses vertices
			// 84 to 87.
			for(int i=0; i<m_blocks.Length; i++) m_blocks[i] = new Block(i*InitCount*4);
		}
		public override void Update( Camera camera, float elapsed_frame )
		{
			// calc inside process fills the vertex and UV arrays, so it must run before they are
			// assigned to the mesh.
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
				// The loop below spends 2 frames per burst; a timer of 0 with elapsed_frame 4
				// becomes -4, firing bursts at backlogs 4 and 2 before the timer reaches 0, and a
				// third at backlog 0 before it reaches 2.
				if( m_emit_frame <= 0f )
				{
					var emitter_pos = m_plug.transform.position;
					var emitter_rot = m_plug.transform.rotation;
					var emitter_mat = new rymMatrix3x3(); emitter_mat.FromQuaternion( ref emitter_rot );
					var emitter_scl = m_plug.transform.lossyScale;
					// An x of float.MaxValue flags unit scale, so the fv0/fv1 scaling is skipped.
					if (Mathf.Abs(1f - emitter_scl.x) < 0.000001f && Mathf.Abs(1f - emitter_scl.y) < 0.000001f && Mathf.Abs(1f - emitter_scl.z) < 0.000001f) emitter_scl.x = float.MaxValue;
					while( m_emit_frame <= 0f )
					{
						float frame_rate = particle_time / m_plug.frame_num;
						{
							// ff is how late this burst is; it becomes the starting age of its
							// particles.
							float ff=-m_emit_frame;
							for(int xx=6; xx>0; xx--)
							{
								// ff:frame
								// *** パーティクル基本情報 ***
								float life = 45f + m_rand.GetFloatSymmetry( 15f );
								// A backlog already past the particle's life would make it dead on
								// arrival, so it is skipped.
								if( ff > life ) continue;
								// *** パーティクル情報 ***
								Ptcl pptcl = null;
								int x0=m_find_x, y0=m_find_y;
								// Scans up to all 96 slots from the cursor, wrapping across
								// blocks; free slots have frame float.MaxValue.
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
								// This replaces the cursor set on a hit; after the break, x0 is 0
								// and y0 has advanced, so the next search starts at the following
								// block.
								m_find_x = x0; m_find_y = y0;
								// No free slot was found among all 96, so this particle is
								// dropped.
								if( pptcl == null ) continue;
								pptcl.life = life;
								// The negative value lets calc age the new particle by exactly ff
								// on its first moving update.
								pptcl.frame = -ff;
								pptcl.init_pos = emitter_pos;
								// *** パーティクル拡張情報 ***
								emitter_mat.GetRotate( out pptcl.fv0, 0, 0f + 0.04f, 0f - 0.04f );
								// fv0 (per-frame drift) and fv1 (acceleration) use the emitter
								// rotation at spawn, so later turns of the emitter do not affect
								// this particle; they are scaled by the lossy scale unless it is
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
								// The speed direction is the normalized start offset, so pieces
								// spread outward; Unity's Normalize gives zero for a near-zero
								// vector.
								pptcl.speed = pptcl.pos;
								pptcl.speed.Normalize();
								// 向きに誤差をつける.
								rymUtil.RotateZXY( ref pptcl.speed, m_rand.GetFloatSymmetry( rymUtil.PI_OF_6S ), m_rand.GetFloatSymmetry( rymUtil.PI_OF_6S ), m_rand.GetFloatSymmetry( rymUtil.PI_OF_6S ) );
								// Width and height are drawn independently around 0.2.
								float sx = 0.2f + m_rand.GetFloatSymmetry( 0.125f );
								float sy = 0.2f + m_rand.GetFloatSymmetry( 0.125f );
								pptcl.scale_x = sx;
								pptcl.scale_y = sy;
								// Random bits here select the UV mirroring later.
								pptcl.unique = m_rand.GetUIntMax();
							}
						}
						m_emit_frame += 2f;
					}
				}

			}
			// Runs every update, so live particles keep moving and rendering after emission ends.
			calc( elapsed_frame );
		}
		void calc(float elapsed_frame)
		{
			Vector3 ofs, scl, zwork, rv, uv;
			Quaternion inv_rot;
			rymMatrix3x3 rot;
			bool use_emit_parent = GetTRS( out ofs, out inv_rot, out scl, out rot, out zwork, out rv, out uv );
			// A zero or negative elapsed time rebuilds vertices without aging or moving particles.
			bool move = elapsed_frame > 0f;
			// *** すべてのブロックとパーティクルをUpdate ***
			Vector2 zero_uv = new Vector2( 0.0f, 0.0f );
			Vector2 one_uv = new Vector2( 1.0f, 1.0f );
			Vector2 u, v;
			Color c = new Color( m_plug.real_color.r*0.502935f, m_plug.real_color.g*0.502935f, m_plug.real_color.b*0.502935f, m_plug.real_color.a ); ;
			// Colors are rewritten only when an update is requested by the plug or by this effect.
			bool color_sw = m_plug.update_color || m_update_color;
			// Autoで参照するため.
			Quaternion q = new Quaternion();
			Vector3 quad_scale = new Vector3(1f,1f,1f);
			// 先に取っておく
			var UVs = m_uvs;
			var Colors = m_colors;
			foreach( Block pb in m_blocks )
			{
				// m_blocks holds nulls only before Init.
				if( pb == null ) break;
				if( pb.use_count <= 0 ) continue; 
				// Counting down the live particles visited lets the slot loop stop early.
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
						// A negative frame marks a fresh particle: its age becomes the backlog ff,
						// which also serves as this step's dt.
						if( pt.frame >= 0 ) { dt = elapsed_frame; pt.frame += dt; }
						else { dt = -pt.frame; pt.frame = dt; }
						// An expired particle clears its quad and frees its slot by resetting
						// frame.
						if( pt.frame > pt.life ) 
						{ 
							ClearVtx( vtx_top );
							pt.frame = float.MaxValue; pb.use_count--; m_active_num--;
							if( --count <= 0) break;
							continue; 
						}
						life = pt.frame;
						// Outward motion is 0.04 units per frame along the unit speed vector.
						dt = 0.04f*dt;
						pt.pos.x += pt.speed.x * dt;
						pt.pos.y += pt.speed.y * dt;
						pt.pos.z += pt.speed.z * dt;
					}
					else { life = pt.frame; }
					// Squaring the life fraction makes the shrink slow at first and faster near
					// the end.
					float rate = life / pt.life; rate *= rate;
					q = pt.rot;

					// Size falls from 1 to 0.2 of the base; at 75% of life, rate is 0.5625 and the
					// factor 0.55.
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
						// With an emit parent, the local position takes the emitter scale before
						// rotation.
						zwork.x = pt.pos.x * scl.x;
						zwork.y = pt.pos.y * scl.y;
						zwork.z = pt.pos.z * scl.z;
					}
					else zwork = pt.pos;
					rot.GetRotate( out zwork, ref zwork );
					zwork.x += ofs.x; zwork.y += ofs.y; zwork.z += ofs.z;

					// 描画回転のある直進
					{
						// The drift is recomputed from the total age: at frame 20, the
						// acceleration term is 20*0.5*21 = 210 times fv1, i.e. -0.42 for the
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

					// Removes the offset added earlier, so SetVtxPos gets a position relative to
					// ofs.
					zwork.x -= ofs.x; zwork.y -= ofs.y; zwork.z -= ofs.z;
					// エミッタースケール反映(AutoScaleが適用されてる)
					float rv_ = quad_scale.x*scl.x;
					float uv_ = quad_scale.y*scl.y;
					// The billboard side vectors take the particle's quad size times the emitter
					// scale.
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
