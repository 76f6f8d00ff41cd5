/*
 * Runs a 64-slot particle emitter. Particles start on a flat rectangle, drift outward, shrink with
 * age, cycle through a 4×4 sprite sheet and carry a drift and pull fixed at birth from the
 * emitter's rotation and scale. Update(Camera, float) calls Emit, which spawns four particles per
 * two elapsed frames into free slots of the four Blocks. Emit then calls the private Update to age
 * and lay out each live particle before the vertex and UV arrays go to the mesh. A slot is free
 * while its frame is float.MaxValue.
 */
using UnityEngine;
using System;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble01_km07_a02p0 : rymFXParticle2Base
	{


		/// <summary>
		/// Four blocks of 16 slots; block i owns 64 vertices from i*64.
		/// </summary>
		private Block[] m_blocks = new Block[4];


		public EeL_btl_crumble01_km07_a02p0() : base(0)
		{


		}


		/// <summary>
		/// Corner offsets of the 16 cells of a 4×4 sprite sheet, each 0.25 wide, read left to right
		/// from the top row (v 0.75) down.
		/// </summary>
		private static Vector2[] ms_uvs = new Vector2[] {
			new Vector2(0f, 0.75f),
			new Vector2(0.25f, 0.75f),
			new Vector2(0.5f, 0.75f),
			new Vector2(0.75f, 0.75f),
			new Vector2(0f, 0.5f),
			new Vector2(0.25f, 0.5f),
			new Vector2(0.5f, 0.5f),
			new Vector2(0.75f, 0.5f),
			new Vector2(0f, 0.25f),
			new Vector2(0.25f, 0.25f),
			new Vector2(0.5f, 0.25f),
			new Vector2(0.75f, 0.25f),
			new Vector2(0f, 0f),
			new Vector2(0.25f, 0f),
			new Vector2(0.5f, 0f),
			new Vector2(0.75f, 0f) };


		public override void Init()
		{

			m_max_ptcl_num = 60;


			Vector2[] uvs = new Vector2[4]{
				new Vector2(),
				new Vector2(),
				new Vector2(),
				new Vector2()
				};

			InitMesh(64, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);


			for(int i = 0; i < 4; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}


		}


		public override void Update(Camera camera, float elapsed_frame)
		{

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
			Quaternion quat0;


			var elapsed_frame_in = cur_frame - m_plug.start;
			var is_enable = m_plug.IsEnable(cur_frame);



			
			if(is_enable && CanEmit())
			{
			
				m_emit_frame -= elapsed_frame;



				if(m_emit_frame <= 0)
				{
					v3_0 = m_plug.transform.position;


					quat0 = m_plug.transform.rotation;
					rymMatrix3x3 q;
					q = new rymMatrix3x3();
					q.FromQuaternion(ref quat0);



					Vector3 lossy_scale = m_plug.transform.lossyScale;


					// A lossy scale within 1e-6 of 1 on every axis is flagged by setting x to
					// float.MaxValue, and the checks below then skip the scaling.
					if(Mathf.Abs(1f - lossy_scale.x) < 1e-06f && Mathf.Abs(1f - lossy_scale.y) < 1e-06f && Mathf.Abs(1f - lossy_scale.z) < 1e-06f)
					{
						lossy_scale.x = float.MaxValue;
					}

			
					while(m_emit_frame <= 0)
					{
						float elapsed_frame_wk = elapsed_frame_in;

						float progress_plug;

						int j;

						progress_plug = elapsed_frame_wk / m_plug.frame_num;

						float emit_over = -m_emit_frame;
	
						for(j = 4; j > 0; j--)
						{
							Ptcl p;
							float life;

							life = 45f + m_rand.GetFloatSymmetry(15);


							// A particle whose life (45 plus GetFloatSymmetry(15)) is shorter than
							// the burst's lateness is skipped.
							if(emit_over <= life)
							{
								p = null;

								int idx, idx_block;
								int k;


								idx = m_find_x;
								idx_block = m_find_y;

								// Search up to 64 slots from the saved cursor; with no free slot
								// the particle is dropped.
								k = 64;
								while(k > 0)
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

											k = 0;
											break;
										}
										idx++;
										k--;
									}

									idx = 0;

									if(++idx_block >= 4)
									{
										idx_block = 0;
									}
								}

								// The reset and block advance in the loop also run after a hit, so
								// the next search starts at slot 0 of the following block.
								m_find_x = idx;
								m_find_y = idx_block;


								if(p == null)
								{
									continue;
								}




								p.life = life;
								// The negative frame carries the lateness and becomes the first
								// age step in the private Update.
								p.frame = -emit_over;
								p.init_pos = v3_0;


								// fv0 is a per-frame drift of (0, 0.04, -0.04) turned by the
								// emitter's rotation at birth and, unless flagged, scaled by its
								// lossy scale. It stays fixed for the particle's life.
								q.GetRotate(
									out p.fv0,
									0,
									0.04f,
									-0.04f);


								if(lossy_scale.x != float.MaxValue)
								{
									p.fv0.x *= lossy_scale.x;
									p.fv0.y *= lossy_scale.y;
									p.fv0.z *= lossy_scale.z;
								}

								// fv1 is a per-frame pull of -0.002 on y, prepared the same way.
								q.GetRotate(
									out p.fv1,
									0,
									-0.002f,
									0);


								if(lossy_scale.x != float.MaxValue)
								{
									p.fv1.x *= lossy_scale.x;
									p.fv1.y *= lossy_scale.y;
									p.fv1.z *= lossy_scale.z;
								}




								// The start offset lies on a flat rectangle with z = 0.
								p.pos.x = m_rand.GetFloatSymmetry(1);
								p.pos.y = m_rand.GetFloatSymmetry(0.5f);
								p.pos.z = 0;
								



								float r = m_rand.GetFloatSymmetry(6.283185f);
								rymUtil.QuaternionZXY(
									out p.rot,
									r,
									0,
									0);

								p.speed = p.pos;
								p.speed.Normalize();


								rymUtil.RotateZXY(
									ref p.speed,
									m_rand.GetFloatSymmetry(0.523599f),
									m_rand.GetFloatSymmetry(0.523599f),
									m_rand.GetFloatSymmetry(0.523599f));


								float scale_x, scale_y;

								// Width and height are drawn separately, so aspect ratio varies
								// per particle.
								scale_x = 0.2f + m_rand.GetFloatSymmetry(0.125f);
								scale_y = 0.2f + m_rand.GetFloatSymmetry(0.125f);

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

			// A zero or negative step neither ages nor moves particles.
			bool update_alpha = elapsed_frame > 0;


			Vector2 v0 = new Vector2(0, 0), v1 = new Vector2(1, 1), v2 = new Vector2();
			Vector2 v3 = new Vector2();


			// Colour is the plug's colour with no age fade, written only when update_color holds.
			Color v4 = new Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);

			bool update_color = m_plug.update_color || m_update_color;

			Quaternion emit_quat;



			emit_quat = new Quaternion();

			var emit_scale = new Vector3();{
				emit_scale.x = 1;
				emit_scale.y = 1;
				emit_scale.z = 1;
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

				int ii = block.use_count;

				for(int j = 15; j >= 0; j--)
				{
					var p = block.ptcls[j];


					if(p.frame == float.MaxValue)
					{
						continue;
					}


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




						// Motion along speed is a constant 0.04 per frame of step, with no easing.
						prog_sigmoid = elapsed_frame_wk*0.04f;

						p.pos.x += p.speed.x * prog_sigmoid;
						p.pos.y += p.speed.y * prog_sigmoid;
						p.pos.z += p.speed.z * prog_sigmoid;

						

					}
					else
					{
						float prog_eff = p.frame;

						progress_eff = prog_eff / p.life;
					}


					var particle_quat = p.rot;


					float scale_x, scale_y;{
						float prog_mod = progress_eff;

						// The size factor 1 − 0.8p² reaches 0.2 at end of life; at half life it is
						// 0.8.
						prog_mod = prog_mod*prog_mod;

						scale_x = 1f + -0.8f*prog_mod;
						scale_y = 1f + -0.8f*prog_mod;

						scale_x *= p.scale_x;
						scale_y *= p.scale_y;

						emit_scale.x = scale_x;
						emit_scale.y = scale_y;
					}



					{
				
						//UV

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
						


						float prog_mod;


						// The sprite cycles every 16 frames of age: age 20 gives 1.25, wraps to
						// 0.25 and picks cell 3. 15.999 keeps age exactly 16, which is not
						// wrapped, at cell 15.
						prog_mod = p.frame * 0.0625f;
						if(prog_mod > 1.0f)
						{
							prog_mod %= 1.0f;
						}


						uint m = (uint)(15.999f*prog_mod);


						{
							if((p.unique & 65536u) == 0)
							{
								// With bit 16 clear, v2.x began at 1, so it becomes the cell's
								// right edge and v3.x its left; cell 5 gives 0.5 and 0.25. With
								// the bit set, v2.x began at 0 and gets the left edge, so the
								// mirror stays inside the cell.
								v2.x = v2.x - (1 - ms_uvs[m].x) + 0.25f;
								v3.x = v2.x - 0.25f;
							}
							else
							{
								v2.x = v2.x + ms_uvs[m].x;
								v3.x = v2.x + 0.25f;
							}
						}


						{
							if((p.unique & 131072u) == 0)
							{
								// Bit 17 does the same for the v coordinates.
								v2.y = v2.y - (1 - ms_uvs[m].y) + 0.25f;
								v3.y = v2.y - 0.25f;
							}
							else
							{
								v2.y = v2.y + ms_uvs[m].y;
								v3.y = v2.y + 0.25f;
							}
						}


															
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


						v3_0.x += trans_v.x;
						v3_0.y += trans_v.y;
						v3_0.z += trans_v.z;




						// At age t the offset is t·fv0 + t(t+1)/2·fv1, the summed drift of t
						// frames under a constant pull. Before rotation and scaling, y at t = 10
						// is 0.4 − 0.11 = 0.29.
						float elapsed_frame_local = p.frame;
						v3_0.x += elapsed_frame_local * p.fv0.x;
						v3_0.y += elapsed_frame_local * p.fv0.y;
						v3_0.z += elapsed_frame_local * p.fv0.z;


						float memo;


						memo = elapsed_frame_local*0.5f*(elapsed_frame_local + 1);
						v3_0.x += memo * p.fv1.x;
						v3_0.y += memo * p.fv1.y;
						v3_0.z += memo * p.fv1.z;






						Rot2VecBB(
							out v3_1,
							out v3_2,
							ref particle_quat);


						// Removing trans_v leaves the offset plus birth drift for SetVtxPos.
						v3_0.x -= trans_v.x;
						v3_0.y -= trans_v.y;
						v3_0.z -= trans_v.z;


						var scale0 = emit_scale.x * scale_v.x;
						var scale1 = emit_scale.y * scale_v.y;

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
							rymFXParticle2Base.SetVtxColor(
								emit_colors,
								vtx_idx,
								ref v4);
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
			/// <summary>
			/// Each slot uses four vertices from idx_top + slot*4; use_count tracks live slots.
			/// </summary>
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
			/// <summary>
			/// fv0 and fv1 are already rotated and scaled at birth and are not changed afterwards.
			/// </summary>
			public Vector3 fv0;
			public Vector3 fv1;
		}
	}

}
