/*
 * Runs the same spawn-and-pool scheme with one block of sixteen slots, emitting two particles
 * every 2 frames. Each quad is drawn as a streak laid along its direction of travel and turned
 * toward the camera. ExecRun finds that direction by comparing the new position with prev_pos from
 * an earlier draw. A particle therefore writes no vertices on its first draw, and none until it
 * has moved at least 0.01 since its recorded position. Its width and length shrink in two phases.
 * Green and blue fade with age, and the color is written on every draw.
 */
using UnityEngine;
using System;
using sfp = rymDefine.ScriptFloatParameter;
using rhyme;
namespace eel
{
	//********************************************************
	internal class EeL_btl_crumble01_km04_a03p1 : rymFXParticle2Base
	{
		/// <summary>
		/// In prev_pos and move_dir, an x of float.MaxValue means the value is not set yet.
		/// prev_pos is kept relative to the emitter world position.
		/// </summary>
		private class Ptcl
		{
			public Vector3			pos;
			public Vector3			init_pos;
			public float			life;
			public Vector3			speed;
			public uint				unique;
			public Vector3			prev_pos;
			public Vector3			move_dir;
			/// <summary>
			/// float.MaxValue marks the slot as free.
			/// </summary>
			public float			frame				= float.MaxValue;
			public Vector3			fv0;
		};

		private class Block
		{
			public int				use_count;
			public int				idx_top;
			public Ptcl[]			ptcls				= new Ptcl[16];
			public Block( int idx )
			{
				idx_top = idx;
				for( int i = 0; i < 16; i++ )
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
		/// <summary>
		/// One block of sixteen slots, matching the 16 quads from Init.
		/// </summary>
		private Block[]				m_blocks			= new Block[1];

		public EeL_btl_crumble01_km04_a03p1() : base( 1 )
		{
		}

		//--------------------------------------------------------
		public override void Init()
		{
			m_max_ptcl_num = 10u;

			Vector2[] uvs = { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh( 16, new Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color, uvs );

			for( int i = 0; i < 1; i++ )
			{
				// The only block starts at vertex 0.
				m_blocks[i] = new Block( i * 16 * 4 );
			}
		}

		//--------------------------------------------------------
		public override void Update( Camera camera, float elapsed_frame )
		{
			float cur_frame = m_fx.GetCurFrame();

			ExecEmit( elapsed_frame, cur_frame, true );

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		//--------------------------------------------------------
		private void ExecEmit( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float rel_frame = cur_frame - m_plug.start;
			bool plug_enable = m_plug.IsEnable( cur_frame );

			if( plug_enable && CanEmit() )
			{
				// Example: timer 1 with 4 frames elapsed gives -3, which spawns batches aged 3 and
				// 1, and the timer ends at 1.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.0f )
				{
					Vector3 wld_pos = m_plug.transform.position;
					Quaternion wld_rot = m_plug.transform.rotation;
					rymMatrix3x3 wld_mtx = new rymMatrix3x3();
					wld_mtx.FromQuaternion( ref wld_rot );
					Vector3 wld_scale = m_plug.transform.lossyScale;
					if( (Mathf.Abs( 1.0f - wld_scale.x ) < 1e-06f) &&
						(Mathf.Abs( 1.0f - wld_scale.y ) < 1e-06f) &&
						(Mathf.Abs( 1.0f - wld_scale.z ) < 1e-06f) )
					{
						wld_scale.x = float.MaxValue;
					}

					while( m_emit_frame <= 0.0f )
					{
						float emit_frame = rel_frame;
						float emit_rate = emit_frame / m_plug.frame_num;
						int emit_num = 2;

						float emit_org_frame = -m_emit_frame;
						for( ; emit_num > 0; emit_num-- )
						{
							// Life is 10 to 30 frames. A batch older than the drawn life is
							// skipped.
							float life = 20.0f + m_rand.GetFloatSymmetry( 10.0f );
							if( emit_org_frame <= life )
							{
								Ptcl ptcl = null;
								int find_x = m_find_x;
								int find_y = m_find_y;
								// At most sixteen slots are checked. find_y always wraps back to
								// 0, so the cursor ends at slot 0.
								for( int i = 1 * 16; i > 0; )
								{
									Block block = m_blocks[find_y];
									while( find_x < 16 )
									{
										if( block.ptcls[find_x].frame == float.MaxValue )
										{
											ptcl = block.ptcls[find_x];
											block.use_count++;
											m_active_num++;
											m_find_x = find_x + 1;
											m_find_y = find_y;
											i = 0;
											break;
										}
										find_x++;
										i--;
									}

									find_x = 0;
									if( ++find_y >= 1 )
									{
										find_y = 0;
									}
								}
								m_find_x = find_x;
								m_find_y = find_y;
								if( ptcl == null )
								{
									continue;
								}

								ptcl.life = life;
								ptcl.frame = -emit_org_frame;
								ptcl.init_pos = wld_pos;

								// The drift (0, 0.05, -0.05) per frame is rotated into world space
								// and scaled unless the scale is unit.
								wld_mtx.GetRotate( out ptcl.fv0, 0.0f, 0.05f, -0.05f );
								if( wld_scale.x != float.MaxValue )
								{
									ptcl.fv0.x *= wld_scale.x;
									ptcl.fv0.y *= wld_scale.y;
									ptcl.fv0.z *= wld_scale.z;
								}

								ptcl.pos.x = m_rand.GetFloatSymmetry( 0.8f );
								ptcl.pos.y = m_rand.GetFloatSymmetry( 0.8f );
								ptcl.pos.z = 0.0f;

								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(
									ref ptcl.speed,
									m_rand.GetFloatSymmetry( 1.0f / 6.0f * Mathf.PI ),
									m_rand.GetFloatSymmetry( 1.0f / 6.0f * Mathf.PI ),
									m_rand.GetFloatSymmetry( 1.0f / 6.0f * Mathf.PI ) );

								ptcl.unique = m_rand.GetUIntMax();
								// Both markers are reset so ExecRun rebuilds the direction from
								// scratch.
								ptcl.prev_pos.x = float.MaxValue;
								ptcl.move_dir.x = float.MaxValue;
							}
						}

						m_emit_frame += 2.0f;
					}
				}
			}

			ExecRun( elapsed_frame );
		}

		//--------------------------------------------------------
		private void ExecRun( float elapsed_frame )
		{
			Vector3 wld_pos;
			Quaternion wld_rot;
			Vector3 wld_scale;
			rymMatrix3x3 wld_rot_mtx;
			Vector3 proj_v0;
			Vector3 proj_v1;
			bool use_trs = GetTRS(
				out wld_pos,
				out wld_rot,
				out wld_scale,
				out wld_rot_mtx,
				out proj_v0,
				out proj_v1,
				out proj_v1
			);

			bool is_run = (elapsed_frame > 0.0f);

			Vector2 uv_l = new Vector2( 0.0f, 0.0f );
			Vector2 uv_r = new Vector2( 1.0f, 1.0f );
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color emit_col = m_plug.real_color;
			Color col = new Color();
			m_update_color = true;
			// Red and alpha come straight from the plug, while green and blue are recomputed for
			// each particle below.
			col.r = emit_col.r;
			col.a = emit_col.a;
			Vector3 scale = new Vector3( 1.0f, 1.0f, 1.0f );
			Vector2[] mesh_uvs = m_uvs;
			Color[] mesh_col = m_colors;

			//--------------------------------
			foreach( Block block in m_blocks )
			{
				if( block == null )
				{
					break;
				}

				if( block.use_count <= 0 )
				{
					continue;
				}

				int use_count = block.use_count;
				for( int i = 16 - 1; i >= 0; i-- )
				{
					Ptcl ptcl = block.ptcls[i];
					if( ptcl.frame == float.MaxValue )
					{
						continue;
					}

					int idx = block.idx_top + (i << 2);

					float frame;
					float alpha;
					float ptcl_elapsed_frame;
					if( is_run )
					{
						if( ptcl.frame >= 0.0f )
						{
							ptcl_elapsed_frame = elapsed_frame;
							ptcl.frame += ptcl_elapsed_frame;
						}
						else
						{
							ptcl_elapsed_frame = -ptcl.frame;
							// The first step of a backdated particle uses its age, so it moves as
							// if spawned on time.
							ptcl.frame = ptcl_elapsed_frame;
						}
						
						if( ptcl.frame > ptcl.life )
						{
							ClearVtx( idx );

							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							use_count--;
							if( use_count == 0 )
							{
								break;
							}
							continue;
						}
						
						frame = ptcl.frame;
						alpha = frame / ptcl.life;

						// 0.1 units per frame along speed.
						ptcl_elapsed_frame *= 0.1f;

						ptcl.pos.x += ptcl.speed.x * ptcl_elapsed_frame;
						ptcl.pos.y += ptcl.speed.y * ptcl_elapsed_frame;
						ptcl.pos.z += ptcl.speed.z * ptcl_elapsed_frame;
					}
					else
					{
						frame = ptcl.frame;
						alpha = frame / ptcl.life;
					}

					float lx, ly;
					{
						// Example: at age 0.1, r is 0.4, which gives width 0.632 and length 0.92.
						// At age 1, width is 0.02 and length 0.2. Both phases meet at age 0.25
						// with width 0.08 and length 0.8.
						float r = alpha;
						if( r < 0.25f )
						{
							r *= 4.0f;
							lx = 1.0f + (-0.92f * r);
							ly = 1.0f + (-0.2f * r);
						}
						else
						{
							r = (r - 0.25f) * (1.0f / (1.0f - 0.25f));
							lx = 0.08f + (-0.06f * r);
							ly = 0.8f + (-0.6f * r);
						}
					}
					// Width and length are halved.
					scale.x = 0.5f * lx;
					scale.y = 0.5f * ly;

					{
						float g, b;
						float r = alpha;
						// r·(2-r) eases out, so 0.5 maps to 0.75. Green goes from about 0.503 to
						// 0.252, and blue from about 0.753 to 0.
						r = (-r) * (r - 2.0f);
						g = 0.502935f + (-0.250489f * r);
						b = 0.753425f + (-0.753425f * r);
						col.g = emit_col.g * g;
						col.b = emit_col.b * b;
					}
					
					if( (ptcl.unique & 0x10000) == 0 )
					{
						uv0.x = uv_r.x;
						uv1.x = uv_l.x;
					}
					else
					{
						uv0.x = uv_l.x;
						uv1.x = uv_r.x;
					}
					if( (ptcl.unique & 0x20000) == 0 )
					{
						uv0.y = uv_r.y;
						uv1.y = uv_l.y;
					}
					else
					{
						uv0.y = uv_l.y;
						uv1.y = uv_r.y;
					}

					Vector3 pos;
					if( use_trs )
					{
						pos.x = ptcl.pos.x * wld_scale.x;
						pos.y = ptcl.pos.y * wld_scale.y;
						pos.z = ptcl.pos.z * wld_scale.z;
					}
					else
					{
						pos = ptcl.pos;
					}

					wld_rot_mtx.GetRotate( out pos, ref pos );
					pos.x += wld_pos.x;
					pos.y += wld_pos.y;
					pos.z += wld_pos.z;
					{
						float tmp = ptcl.frame;
						pos.x += tmp * ptcl.fv0.x;
						pos.y += tmp * ptcl.fv0.y;
						pos.z += tmp * ptcl.fv0.z;
					}
					{
						float tmp;
						tmp = ptcl.frame;
						float sum = 0.5f * tmp * (tmp + 1.0f);
						// Unlike the drift, this pull acts straight down world Y with no rotation.
						// Example: frame 10 gives 55 × -0.002 = -0.11.
						pos.y += sum * ( -0.002f );
					}

					// The first draw only records the position, so the streak has a direction from
					// the next draw on.
					if( ptcl.prev_pos.x == float.MaxValue )
					{
						ptcl.prev_pos.x = pos.x - wld_pos.x;
						ptcl.prev_pos.y = pos.y - wld_pos.y;
						ptcl.prev_pos.z = pos.z - wld_pos.z;
						if( --use_count == 0 )
						{
							break;
						}
						continue;
					}

					Vector3 proj_1;
					// The movement since the last recorded position.
					proj_1.x = pos.x - wld_pos.x - ptcl.prev_pos.x;
					proj_1.y = pos.y - wld_pos.y - ptcl.prev_pos.y;
					proj_1.z = pos.z - wld_pos.z - ptcl.prev_pos.z;
					float len_proj_1 = proj_1.x * proj_1.x + proj_1.y * proj_1.y + proj_1.z * proj_1.z;

					// A squared length over 0.0001 means a move of more than 0.01. Only then are
					// the direction and prev_pos refreshed. Smaller moves build up against the old
					// prev_pos.
					if( len_proj_1 > 0.0001f )
					{
						len_proj_1 = 1.0f / Mathf.Sqrt( len_proj_1 );
						proj_1.x *= len_proj_1;
						proj_1.y *= len_proj_1;
						proj_1.z *= len_proj_1;
						ptcl.move_dir = proj_1;
						ptcl.prev_pos.x = pos.x - wld_pos.x;
						ptcl.prev_pos.y = pos.y - wld_pos.y;
						ptcl.prev_pos.z = pos.z - wld_pos.z;
					}
					else
					{
						// With no direction measured yet, the particle writes no vertices this
						// time.
						if( ptcl.move_dir.x != float.MaxValue )
						{
							proj_1 = ptcl.move_dir;
						}
						else
						{
							if( --use_count == 0 )
							{
								break;
							}

							continue;
						}
					}

					Vector3 proj_0;
					// A zero direction falls back to the camera right axis for the width.
					if( (proj_1.x == 0.0f) && (proj_1.y == 0.0f) && (proj_1.z == 0.0f) )
					{
						proj_0 = rymFXObject._cam_right;
					}
					else
					{
						// The width is the direction crossed with the vector to the camera. This
						// keeps the streak along its motion while facing the viewer.
						float dir_x = rymFXObject._cam_pos.x - pos.x;
						float dir_y = rymFXObject._cam_pos.y - pos.y;
						float dir_z = rymFXObject._cam_pos.z - pos.z;

						proj_0.x = (proj_1.y * dir_z) - (dir_y * proj_1.z);
						proj_0.y = (proj_1.z * dir_x) - (dir_z * proj_1.x);
						proj_0.z = (proj_1.x * dir_y) - (dir_x * proj_1.y);
						proj_0.Normalize();
					}

					pos.x -= wld_pos.x;
					pos.y -= wld_pos.y;
					pos.z -= wld_pos.z;

					// X scales the width and Y scales the length along the motion.
					float sx = scale.x * wld_scale.x;
					float sy = scale.y * wld_scale.y;
					proj_0.x *= sx;
					proj_0.y *= sx;
					proj_0.z *= sx;
					proj_1.x *= sy;
					proj_1.y *= sy;
					proj_1.z *= sy;

					SetVtxPos( idx, ref pos, ref proj_0, ref proj_1 );
					
					SetVtxUV( mesh_uvs, idx, ref uv0, ref uv1 );
						// The recomputed color is written on every draw.
						SetVtxColor( mesh_col, idx, ref col );

					if( --use_count == 0 )
					{
						break;
					}
				}
			}
		}
	}
}
