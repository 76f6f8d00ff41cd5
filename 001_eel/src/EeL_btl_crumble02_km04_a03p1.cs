/*
 * Emits short-lived, flat, rotated quads that drift mostly upward, grow and fade, each carrying
 * its own child effect. Init must run before the first Update, since it builds the mesh and the
 * slot block. Each Update refreshes the child samples and calls E_I, which spawns particles on a
 * random interval while the plug is enabled and then calls P_I. P_I advances every live particle,
 * writes its quad into m_verts, m_uvs and m_colors, drives its children and frees the slot once
 * its life runs out. Update then copies the vertex and UV arrays into m_mesh.
 */
using UnityEngine;

namespace eel
{
	internal class EeL_btl_crumble02_km04_a03p1 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// The child object array passed in goes to the shared child-sample setup first, then this
		/// instance does.
		/// </summary>
		public EeL_btl_crumble02_km04_a03p1( object[] child_objects ) : base(1)
		{
			P2ChildObject_Script_InitChildSamples(child_objects);
			P2ChildObject_Script_InitChildSamples(this);
		}

		public override void Init()
		{
			m_max_ptcl_num = 1;

			// Every UV starts at zero; P_I writes the real corner UVs for each live particle.
			Vector2[] uvs = new Vector2[]
			{
				new Vector2(0,0),
				new Vector2(0,0),
				new Vector2(0,0),
				new Vector2(0,0),
			};

			InitMesh( 16, new Color( 1, 1, 1, 1 )*m_plug.real_color, uvs );

			for( uint i = 0; i < 1; i++ )
			{
				// idx_top is i*64, so each block owns 64 vertices: 16 slots of 4 corners. With the
				// single block this is 0.
				m_blocks[i] = new Block( ((int)i)*64 );
			}

			InitSamples();
		}

		public override void Update( Camera camera, float elapsed_frame )
		{
			UpdateSamples();

			E_I( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		
		void E_I( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float frame = cur_frame - m_plug.start;

			bool enable = m_plug.IsEnable( cur_frame );
			if( enable && CanEmit() )
			{
				// The countdown can go below zero by several intervals in one step, so the while
				// loop emits once for each interval that was crossed.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 )
				{
					Vector3 pos = m_plug.transform.position;
					while( m_emit_frame <= 0 )
					{
						float time_ratio = frame / m_plug.frame_num;
						float num_f = 2f + m_rand.GetFloatSymmetry( 1f );				// 出すパーティクルの数
						// The +0.1 guards truncation against float error near whole numbers. For
						// example, num_f 1.95 gives num 2 and num_f 0.95 gives num 1.
						int num = (int)(num_f + 0.1f);
						if( num > 0 )
						{
							// offset is how many frames ago this burst was due. A particle whose
							// life does not exceed it is still created and is aged by that amount
							// on its first step.
							float offset = -m_emit_frame;
							for( ; num > 0; num-- )
							{
								float life = 30f + m_rand.GetFloatSymmetry( 15f );		// パーティクルの寿命。15～45フレーム
								if( offset <= life )
								{
									Ptcl ptcl = null;
									int ptcl_x = m_find_x;
									int block_y = m_find_y;
									int rest = 16;
									// This scans up to 16 slots, starting at the saved search
									// cursor and wrapping across blocks. A slot whose frame is
									// float.MaxValue is free. If no slot is free, ptcl stays null
									// and the particle is dropped.
									while( rest > 0 )
									{
										Block block = m_blocks[block_y];
										for( ; ptcl_x < 16; ptcl_x++, rest-- )
										{
											if( block.ptcls[ptcl_x].frame == float.MaxValue )
											{
												ptcl = block.ptcls[ptcl_x];
												block.use_count++;
												m_active_num++;

												m_find_x = ptcl_x + 1;
												m_find_y = block_y;
												rest = 0;
												break;
											}
										}
										ptcl_x = 0;
										if( ++block_y >= m_blocks.Length )
										{
											block_y = 0;
										}
									}
									m_find_x = ptcl_x;
									m_find_y = block_y;

									if( ptcl != null )
									{
        								ptcl.life      = life;
										// A negative frame tells P_I that the particle is new, so
										// its first advance uses the catch-up amount instead of
										// elapsed_frame.
										ptcl.frame     = -offset;
										ptcl.init_pos  = pos;
										ptcl.pos.x     = m_rand.GetFloatSymmetry( 0.8f );
										ptcl.pos.y     = m_rand.GetFloatSymmetry( 0.8f );
										ptcl.pos.z     = 0;	// 厚さ。0なら板
										float oz = m_rand.GetFloatSymmetry( Mathf.PI * 2 );
										rhyme.rymUtil.QuaternionZXY( out ptcl.rot, oz, 0, 0 );
										ptcl.speed.x = 0;
										// The speed starts as unit +Y and is then tilted by random
										// angles about each axis, so particles rise in a cone.
										ptcl.speed.y = 1;
										ptcl.speed.z = 0;
										rhyme.rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( Mathf.PI/6 ), m_rand.GetFloatSymmetry( Mathf.PI/6 ), m_rand.GetFloatSymmetry( Mathf.PI/6 ) );

										float scale_x = 0.75f + m_rand.GetFloatSymmetry(0.125f);
										float scale_y = 0.75f + m_rand.GetFloatSymmetry(0.125f);
										ptcl.scale_x = scale_x;
										ptcl.scale_y = scale_y;
										// Bits 16 and 17 of this random value later choose whether
										// the quad's U and V are mirrored.
										ptcl.unique = m_rand.GetUIntMax();

										// One shared random offset keeps the end-of-life growth in
										// X, Y and Z correlated. For example, 0.1 makes w1 and w3
										// 1.3 and w5 1.1.
										float offset_weight = m_rand.GetFloatSymmetry(0.2f);
										ptcl.w0 = 1.0f;
										ptcl.w1 = 1.2f + offset_weight;
										ptcl.w2 = 1.0f;
										ptcl.w3 = 1.2f + offset_weight;
										ptcl.w4 = 1.0f;
										ptcl.w5 = 1.0f + offset_weight;
									}
								}
							}
						}
						{
							float order_emit_frame = 30f + m_rand.GetFloatSymmetry( 20f );		// 一括で出すパーティクルの間隔。最小1
							// The next burst is scheduled 30±20 frames later, never less than one
							// frame, so the while loop cannot spin forever.
							m_emit_frame += order_emit_frame >= 1f ? order_emit_frame : 1f;	// 疑似乱数だと0を返すときがあるので、下限切り上げ
						}
					}
				}
			}

			P_I( elapsed_frame );
		}

		void P_I( float elapsed_frame )
		{
			// 座標
			Vector3 pos;
			Quaternion q;
			Vector3 scale;
			rhyme.rymMatrix3x3 mat;
			Vector3 vpos;
			Vector3 px;
			Vector3 py;
			// GetTRS provides the effect's position, rotation, scale and rotation matrix. Its bool
			// result says whether the scale must be applied to particle offsets.
			bool transform = GetTRS( out pos, out q, out scale, out mat, out vpos, out px, out py );

			// スケール。等倍ならscaleXYZ == 1

			bool forward = elapsed_frame > 0;

			P2ChildObject_Script_ChildProcInfo cinfo = new P2ChildObject_Script_ChildProcInfo( elapsed_frame, m_child_samples );
			P2ChildObject_Script_Proc( m_child_objs, elapsed_frame );

			Vector2 uv0 = new Vector2( 0, 0 );
			Vector2 uv1 = new Vector2( 1, 1 );
			Vector2 uv_x = new Vector2();
			Vector2 uv_y = new Vector2();

			// 色
			Color real_color = m_plug.real_color;
			Color color = new Color();
			m_update_color = true;
			Quaternion rot;
			Vector3 size = new Vector3( 1, 1, 1 );
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			// Only slots counted in use_count are visited, and the loop stops early once that many
			// in-use slots have been handled.
			foreach( Block block in m_blocks )
			{
				if( block == null ) break;
				if( block.use_count > 0 )
				{
					int count = block.use_count;
					for( int j = 15; j >= 0; j-- )
					{
						Ptcl ptcl = block.ptcls[j];
						if( ptcl.frame != float.MaxValue )
						{
							// Each slot owns four consecutive vertices: slot 3 of block 0 starts
							// at vertex 12.
							int base_vi = block.idx_top + (j << 2);
							// 共通部分
							float life_ratio;
							float offset;
							bool live;
							if( forward )
							{
								if( ptcl.frame >= 0 )
								{
									offset = elapsed_frame;
									ptcl.frame += offset;
								}
								else
								{
									offset = -ptcl.frame;
									ptcl.frame = offset;
								}
								if( ptcl.frame > ptcl.life )
								{
									// The overshoot past life is removed from offset, so a dying
									// particle moves only up to its end frame.
									offset -= ptcl.frame - ptcl.life;
									ptcl.frame = ptcl.life;
									live = false;
									life_ratio = ptcl.life;
									life_ratio = 1;	// 消える瞬間だけバラつき防止
								}
								else
								{
									live = true;
									life_ratio = ptcl.frame;
									life_ratio /= ptcl.life;
								}

								// パーティクル位置計算
								offset *= 0.01f;
								ptcl.pos.x += ptcl.speed.x * offset;
								ptcl.pos.y += ptcl.speed.y * offset;
								ptcl.pos.z += ptcl.speed.z * offset;
							}
							else
							{
								// When time does not advance, nothing moves and nothing dies; the
								// quad is redrawn at its current age.
								live = true;
								life_ratio = ptcl.frame;
								life_ratio /= ptcl.life;
							}
							rot = ptcl.rot;

							// サイズ
							size.x = ptcl.scale_x;
							size.y = ptcl.scale_y;

							// Growth follows the square of the life ratio. At half life, t is
							// 0.25, so w0 is 1 + 0.25*(w1-w0).
							float t = life_ratio * life_ratio;
							float w0 = ptcl.w0 + (ptcl.w1 - ptcl.w0) * t;	// LerpParamでやるとめんどくさい
							float w1 = ptcl.w2 + (ptcl.w3 - ptcl.w2) * t;
							float w2 = ptcl.w4 + (ptcl.w5 - ptcl.w4) * t;
							size.x *= w0;
							size.y *= w1;
							cinfo.scale.x = w0 * scale.x;
							cinfo.scale.y = w1 * scale.y;
							cinfo.scale.z = w2 * scale.z;

							// 色
							float r;
							float g;
							float b;
							t = life_ratio;
							// The color runs through three linear segments: the first quarter, the
							// second quarter, then the last half ending at black. Each is
							// multiplied by the plug color.
							if( t < 0.25f )
							{
								t *= 4f;
								r = 1.0f;
								g = 1.0f + (0.502935f-1.0f)*t;
								b = 1-t;
							}
							else if( t < 0.5f )
							{
								t = (t - 0.25f) * 4f;
								r = 1.0f + (0.252446f-1.0f)*t;
								g = 0.502935f + (0.252446f - 0.502935f)*t;
								b = 0.252446f * t;
							}
							else
							{
								t = (t - 0.50f) * 2f;
								r = 0.252446f + (0.0f - 0.252446f) * t;
								g = 0.252446f + (0.0f - 0.252446f) * t;
								b = 0.252446f + (0.0f - 0.252446f) * t;
							}
							color.r = real_color.r * r;
							color.g = real_color.g * g;
							color.b = real_color.b * b;

							// α
							float a;
							t = life_ratio;
							if( t < 0.25f )
							{
								t *= 4f;
								a = 1f;
							}
							else
							{
								// Alpha stays at 1 for the first quarter and then falls
								// quadratically. At a life ratio of 0.625, t is 0.5 and alpha is
								// 0.75.
								t = (t - 0.25f) * (1 / 0.75f);
								t *= t;
								a = 1 - t;
							}
							color.a = real_color.a * a;

							if( ((int)ptcl.unique & 0x10000) == 0 )
							{
								uv_x.x = uv1.x;
								uv_y.x = uv0.x;
							}
							else
							{
								uv_x.x = uv0.x;
								uv_y.x = uv1.x;
							}
							if( ((int)ptcl.unique & 0x20000) == 0 )
							{
								uv_x.y = uv1.y;
								uv_y.y = uv0.y;
							}
							else
							{
								uv_x.y = uv0.y;
								uv_y.y = uv1.y;
							}

							vpos = ptcl.pos;
							if( transform )
							{
								vpos.x *= scale.x;
								vpos.y *= scale.y;
								vpos.z *= scale.z;
							}
							// The local offset is rotated and moved to world space to give the
							// children their position. It is then made relative to pos again,
							// because the quad vertices are written relative to the effect origin.
							mat.GetRotate( out vpos, ref vpos );
							rhyme.rymUtil.QuaternionMul( ref rot, ref q );
							vpos.x += pos.x;
							vpos.y += pos.y;
							vpos.z += pos.z;
							// Rot2Vec turns the combined rotation into the quad's two edge
							// vectors, which are then scaled by the particle size and the effect
							// scale.
							Rot2Vec( out px, out py, ref rot );
							cinfo.pos = vpos;
							vpos.x -= pos.x;
							vpos.y -= pos.y;
							vpos.z -= pos.z;
							float sx = size.x * scale.x;
							float sy = size.y * scale.y;
							px.x *= sx;
							px.y *= sx;
							px.z *= sx;
							py.x *= sy;
							py.y *= sy;
							py.z *= sy;
							if( live )
							{
								SetVtxPos( base_vi, ref vpos, ref px, ref py );
								SetVtxUV( uvs, base_vi, ref uv_x, ref uv_y );
								SetVtxColor( colors, base_vi, ref color );
							}

							// 子要素
							cinfo.life = ptcl.life;
							cinfo.rot = rot;
							cinfo.color = color;
							// Children are updated even on the particle's last step, so they can
							// react to life_ratio reaching 1 before being freed.
							P2ChildObject_Script_Proc( ref cinfo, ptcl.child_objects, life_ratio );

							// 死亡
							if( !live )
							{
								// On death the quad is cleared, the child is released and the slot
								// is marked free, so the search in E_I can reuse it.
								ClearVtx( base_vi );
								FreeChild( ptcl.child_objects );
								ptcl.frame = float.MaxValue;
								block.use_count--;
								m_active_num--;
							}
							if( --count == 0 ) break;
						}
					}
				}
			}
		}

		/// <summary>
		/// The particles are drawn first, then the child samples.
		/// </summary>
		public override void Draw( Camera camera )
		{
			base.Draw( camera );
			DrawSamples();
		}

		//..............................................................
		#region Particle
		class Ptcl
		{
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
			public float w4;
			public float w5;

			/// <summary>
			/// float.MaxValue marks a free slot. A negative value marks a particle that has not
			/// been advanced yet.
			/// </summary>
			public float frame = float.MaxValue;
			public rhyme.rymFXObjectBase[] child_objects = new rhyme.rymFXObjectBase[1];	// 子要素
		}
		#endregion

		//..............................................................
		#region Block
		class Block
		{
			public int use_count;
			public int idx_top;		// 頂点No開始値
			/// <summary>
			/// Sixteen slots per block, matching the 16-slot search in E_I and the j loop in P_I.
			/// </summary>
			public Ptcl[] ptcls = new Ptcl[16];

			public Block( int idx )
			{
				idx_top = idx;
				for( int i = 0; i < 16; i++ )
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
		#endregion

		//--------------------------------------------------------------
		// メンバ変数
		private Block[] m_blocks = new Block[1];
	}
}
