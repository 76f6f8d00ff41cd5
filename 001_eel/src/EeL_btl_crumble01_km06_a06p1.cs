/*
 * Runs a 32-slot particle emitter. Particles start inside a flat ellipse with a domed depth, drift
 * roughly outward with easing, shrink then regrow, and fade in then out. Update(Camera, float)
 * calls Emit, which spawns two particles per two elapsed frames into free slots of the two Blocks.
 * Emit then calls the private Update, which ages, moves and lays out each live particle as a quad,
 * and only after that are the vertex and UV arrays assigned to the mesh. A slot is free while its
 * frame is float.MaxValue, and expiring returns it to that state.
 */
using UnityEngine;
using System;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble01_km06_a06p1 : rymFXParticle2Base
	{


		private Block[] m_blocks = new Block[2];


		public EeL_btl_crumble01_km06_a06p1() : base(1)
		{


		}


		public override void Init()
		{

			m_max_ptcl_num = 30;


			Vector2[] uvs = new Vector2[4]{
				new Vector2(),
				new Vector2(),
				new Vector2(),
				new Vector2()
				};

			InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, uvs);


			for(int i = 0; i < 2; i++)
			{
				// Each block owns 64 consecutive vertices (16 quads of 4), so block 0 starts at
				// vertex 0 and block 1 at vertex 64.
				m_blocks[i] = new Block(i * 64);
			}


		}


		public override void Update(Camera camera, float elapsed_frame)
		{

			// Emit ends by calling the private Update, so particles are spawned and laid out
			// before the arrays below reach the mesh.
			Emit(
				elapsed_frame,
				m_fx.GetCurFrame(),
				true);
			

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;

		}


		private void Emit(
			float elapsed_frame,
			float cur_frame,
			bool enable_skip)
		{

			Vector3 v3_0;


			var elapsed_frame_in = cur_frame - m_plug.start;
			var is_enable = m_plug.IsEnable(cur_frame);



			
			if(is_enable && CanEmit())
			{
			
				// m_emit_frame counts down in frames, and each pass of the while loop below
				// settles two frames with one burst. A 5-frame step from a countdown of 1 runs
				// bursts at -4, -2 and 0 and leaves 2.
				m_emit_frame -= elapsed_frame;



				if(m_emit_frame <= 0)
				{
					v3_0 = m_plug.transform.position;
			
					while(m_emit_frame <= 0)
					{
						float elapsed_frame_wk = elapsed_frame_in;

						float progress_plug;
						int j;

						progress_plug = elapsed_frame_wk / m_plug.frame_num;

						// emit_over is how many frames late this burst is; a particle whose drawn
						// life is shorter than that would already be dead and is skipped.
						float emit_over = -m_emit_frame;
	
						for(j = 2; j > 0; j--)
						{
							EeL_btl_crumble01_km06_a06p1.Ptcl p;
							float life;

							life = 45f + m_rand.GetFloatSymmetry(15);


							if(emit_over <= life)
							{
								p = null;

								int idx, idx_block;
								int ii;


								// Scan up to 32 slots from the saved cursor, wrapping over blocks,
								// for a free one; if none is found the continue below drops this
								// particle.
								idx = m_find_x;
								idx_block = m_find_y;

								ii = 32;
								while(ii > 0)
								{
									var block = m_blocks[idx_block];

									while(idx < 16)
									{
										if(block.ptcls[idx].frame == float.MaxValue)
										{
											p = block.ptcls[idx];
											block.use_count++;
											m_active_num++;

											m_find_x = idx + 1;
											m_find_y = idx_block;

											ii = 0;
											break;
										}
										idx++;
										ii--;
									}

									idx = 0;

									if(++idx_block >= 2)
									{
										idx_block = 0;
									}
								}

								// The reset and block advance above also run after a hit, so a hit
								// in block 0 leaves the cursor at slot 0 of block 1.
								m_find_x = idx;
								m_find_y = idx_block;

								if(p == null)
								{
									continue;
								}


								p.life = life;
								// A negative frame records lateness; the private Update turns -2.5
								// into an age of 2.5 and moves the particle by 2.5 frames' worth.
								p.frame = -emit_over;
								p.init_pos = v3_0;


								float sinus, cosinus;
								float r;


								rymSinCos.Get(
									m_rand.GetFloat(3.141593f),
									out sinus,
									out cosinus);

								r = rymUtil.FastSqrt(m_rand.GetFloat());

								p.pos.x = 0.1f * r * sinus;
								p.pos.y = 0.75f * r * cosinus;


								// With r between 0 and 1, mapping it to 0..π/2 makes cosinus fall
								// from 1 at the centre to 0 at the rim. The depth z below
								// therefore peaks at ±0.75 in the middle and is 0 at the edge.
								r *= 1.570796f;

								rymSinCos.Get(
									r,
									out sinus,
									out cosinus);

								r = m_rand.GetFloatSymmetry();
								// Keeps the random sign but pushes the magnitude toward 1, e.g.
								// 0.5 gives 0.75 and -0.5 gives -0.75.
								if(r >=0)
								{
									r = 1f - r*r;
								}
								else
								{
									r = -1 + r*r;	//カーブを調整
								}

								p.pos.z = 0.75f*r*rymUtil.FastSqrt(cosinus);


								r = 1.570796f + m_rand.GetFloatSymmetry(4.712389f);


								rymUtil.QuaternionZXY(
									out p.rot,
									r,
									0,
									0);

								// Direction comes from the start offset, turned by three random
								// angles from GetFloatSymmetry(π/6); a zero offset normalizes to
								// zero and that particle stays put.
								p.speed = p.pos;
								p.speed.Normalize();


								rymUtil.RotateZXY(
									ref p.speed,
									m_rand.GetFloatSymmetry(0.523599f),
									m_rand.GetFloatSymmetry(0.523599f),
									m_rand.GetFloatSymmetry(0.523599f));


								float scale_x, scale_y;

								// One value feeds both axes, so aspect ratio is kept.
								r = m_rand.GetFloatSymmetry(0.25f);
									
								scale_x = 1f + r;
								scale_y = 1f + r;


								p.scale_x = scale_x;
								p.scale_y = scale_y;
		

								p.unique = m_rand.GetUIntMax();

							}
						}
		
						m_emit_frame += 2f;

					}

				}

				

			}



			Update(elapsed_frame);
	

		}


		private void Update(float elapsed_frame)
		{

			Vector3 trans_v, scale_v, v3_0, v3_1, v3_2;
			Quaternion quat0;
			rymMatrix3x3 mat0;
			var my_scale = GetTRS(
				out trans_v,
				out quat0,
				out scale_v,
				out mat0,
				out v3_0,
				out v3_1,
				out v3_2);

			// With a zero or negative step nothing ages, moves or expires.
			bool update_alpha = elapsed_frame > 0;


			Vector2 v0 = new Vector2(0, 0), v1 = new Vector2(1, 1), v2 = new Vector2();
			Vector2 v3 = new Vector2();

			Color v4 = m_plug.real_color;
			var color_in = new Color();


			// This makes update_color true below, so full colour is written for each live
			// particle.
			m_update_color = true;


			color_in.r = v4.r * 0.502935f;
			color_in.g = v4.g * 0.502935f;
			color_in.b = v4.b * 0.491194f;


			bool update_color = m_plug.update_color || m_update_color;

			Quaternion emit_quat;



			emit_quat = new Quaternion();

			var my_scale0 = new Vector3();
			{
				my_scale0.x = 1;
				my_scale0.y = 1;
				my_scale0.z = 1;
			}

			var emit_uvs = m_uvs;

			var emit_colors = m_colors;

			foreach(var block in m_blocks)
			{
				if(block == null)
				{
					break;
				}
				if(block.use_count <= 0)
				{
					continue;
				}

				// ii counts the live particles left in this block, so the scan stops once all are
				// handled.
				int ii = block.use_count;

				for(int j = 15; j >= 0; j--)
				{
					var p = block.ptcls[j];


					if(p.frame == float.MaxValue)
					{
						continue;
					}


					// Slot 3 of block 1 starts at vertex 64 + 12 = 76.
					int vtx_idx = block.idx_top + (j << 2);

					float progress_eff;



					if(update_alpha)
					{
						float elapsed_frame_wk;

						if(p.frame >= 0)
						{
							elapsed_frame_wk = elapsed_frame;
							p.frame += elapsed_frame_wk;
						}
						else
						{
							elapsed_frame_wk = -p.frame;
							p.frame = elapsed_frame_wk;
						}


						if(p.frame > p.life)
						{
							ClearVtx(vtx_idx);

							p.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;

							if(--ii == 0)
							{
								break;
							}

							continue;
						}


						float prog_eff;


						float prog_sigmoid;

						prog_eff = p.frame;

						progress_eff = prog_eff / p.life;


						prog_sigmoid = progress_eff;

						// 2p − p² eases from 0 to 1, so the speed factor falls from 0.04 per frame
						// at birth to 0 at death; halfway it gives 0.75 and a factor of 0.01.
						prog_sigmoid = -prog_sigmoid*(prog_sigmoid - 2.0f);

						prog_eff = 0.04f + -0.04f*prog_sigmoid;
						

						elapsed_frame_wk *= prog_eff;


						p.pos.x += p.speed.x * elapsed_frame_wk;
						p.pos.y += p.speed.y * elapsed_frame_wk;
						p.pos.z += p.speed.z * elapsed_frame_wk;

						

					}
					else
					{
						float prog_eff = p.frame;

						progress_eff = prog_eff / p.life;
					}


					var particle_quat = p.rot;


					float scale_x, scale_y;
					{
						float prog_mod = progress_eff;

						// Size drops from 1 to 0.5 over the first 10% of life and returns to 1 by
						// the end (1.111111 is 1/0.9); at 55% of life it is 0.75, before the
						// per-particle scale.
						if(prog_mod < 0.1f)
						{
							prog_mod *= 10.0f;

							scale_x = 1f + -0.5f*prog_mod;
							scale_y = 1f + -0.5f*prog_mod;
						}
						else
						{
							prog_mod = (prog_mod - 0.1f) * 1.111111f;
							
							scale_x = 0.5f + 0.5f*prog_mod;
							scale_y = 0.5f + 0.5f*prog_mod;
						}
						scale_x *= p.scale_x;
						scale_y *= p.scale_y;

						my_scale0.x = scale_x;
						my_scale0.y = scale_y;
					}


					float fade_rate;
					{
						float prog_mod = progress_eff;

						// Alpha rises from 0 to 1 over the first 20% of life and falls to 0 over
						// the rest (1.25 is 1/0.8); at 60% it is 0.5.
						if(prog_mod < 0.2f)
						{
							prog_mod *= 5.0f;

							fade_rate = prog_mod;
						}
						else
						{
							prog_mod = (prog_mod - 0.2f) * 1.25f;

							fade_rate = 1.0f - prog_mod;
						}

						color_in.a = v4.a*fade_rate;
					}



					// v2 and v3 are the UV corners for SetVtxUV; bits 16 and 17 of unique swap 0
					// and 1 to mirror the sprite.
					if((p.unique & 65536u) == 0)
					{
						v2.x = v1.x;
						v3.x = v0.x;
					}
					else
					{
						v2.x = v0.x;
						v3.x = v1.x;
					}

					if((p.unique & 131072u) == 0)
					{
						v2.y = v1.y;
						v3.y = v0.y;
					}
					else
					{
						v2.y = v0.y;
						v3.y = v1.y;
					}

					

					if(my_scale)
					{
						v3_0.x = p.pos.x * scale_v.x;
						v3_0.y = p.pos.y * scale_v.y;
						v3_0.z = p.pos.z * scale_v.z;
					}
					else
					{
						v3_0 = p.pos;
					}

					{
						mat0.GetRotate(
							out v3_0,
							ref v3_0);


						// trans_v is taken off again before SetVtxPos, so the position passed on
						// is the offset without translation.
						v3_0.x += trans_v.x;
						v3_0.y += trans_v.y;
						v3_0.z += trans_v.z;


						Rot2VecBB(
							out v3_1,
							out v3_2,
							ref particle_quat);


						v3_0.x -= trans_v.x;
						v3_0.y -= trans_v.y;
						v3_0.z -= trans_v.z;


						var scale0 = my_scale0.x * scale_v.x;
						var scale1 = my_scale0.y * scale_v.y;

						v3_1.x *= scale0;
						v3_1.y *= scale0;
						v3_1.z *= scale0;

						v3_2.x *= scale1;
						v3_2.y *= scale1;
						v3_2.z *= scale1;
							

						
						SetVtxPos(
							vtx_idx,
							ref v3_0,
							ref v3_1,
							ref v3_2);


						SetVtxUV(
							emit_uvs,
							vtx_idx,
							ref v2,
							ref v3);

						if(update_color)
						{
							SetVtxColor(
								emit_colors,
								vtx_idx,
								ref color_in);
						}
						else
						{
							SetVtxAlpha(
								emit_colors,
								vtx_idx,
								ref color_in);
						}


					}

		
					if(--ii == 0)
					{
						break;
					}


				}


			}

		}


		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(
				int idx)
			{
				idx_top = idx;

				for(int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}

		private class Ptcl
		{
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
		}
	}

}
