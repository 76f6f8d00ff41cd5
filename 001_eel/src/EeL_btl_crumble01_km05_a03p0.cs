/*
 * Runs a burst-spawning billboard particle effect with 32 slots in two blocks of 16. Update calls
 * Update_Emitter, which spawns two particles every 2 frames while the plug is enabled and then
 * calls Update_PtclFromPlug. That method ages, moves and writes each live particle into the shared
 * vertex, UV and colour arrays, and Update then copies the vertices and UVs into the mesh.
 * Particles spawn in a flattened cloud, fly outward with a speed that eases to zero, shrink and
 * then regrow, and fade in and then out. A slot is free when its frame holds float.MaxValue.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
	internal class EeL_btl_crumble01_km05_a03p0 : rymFXParticle2Base
	{
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			/// <summary>
			/// Random bits for each particle; bits 16 and 17 choose its UV pairing in
			/// Update_PtclFromPlug.
			/// </summary>
			public uint unique;
			/// <summary>
			/// float.MaxValue marks a free slot, and both the slot search and the update loop
			/// compare against exactly this value.
			/// </summary>
			public float frame = 3.402823E+38f;
		}

		class Block
		{
			/// <summary>
			/// Number of live slots in this block; the update loop uses it to skip empty blocks and
			/// to stop scanning early.
			/// </summary>
			public int use_count;
			/// <summary>
			/// First vertex index of this block: 16 particles times 4 vertices gives the 64 stride
			/// set in Init, and slot k uses idx_top + 4k.
			/// </summary>
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
					ptcls[i] = new Ptcl();
			}
		}

		private Block[] m_blocks = new Block[2];
		public EeL_btl_crumble01_km05_a03p0()
			: base(0)
		{
		}
		public override void Init()
		{
			m_max_ptcl_num = 30u;
			var uvs = new Vector2[4];
			// One quad per slot, 32 in all across the two blocks of 16, with the base tint
			// multiplied by the plug colour.
			InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, uvs);
			for (int i = 0; i < 2; i++)
				m_blocks[i] = new Block(i * 64);
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			Update_Emitter(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void Update_Emitter(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;
			var flag = m_plug.IsEnable(cur_frame);
			if (flag && CanEmit())
			{
				// The timer counts down by the elapsed frames, and each pass of the while loop
				// emits one burst and adds 2, so a long frame emits several bursts to catch up.
				// Example: timer 0 and elapsed 5 gives -5, then bursts fire at -5, -3 and -1
				// before the timer reaches 1.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					var emit_pos = m_plug.transform.position;
					while (m_emit_frame <= 0f)
					{
						float frame2 = frame;
						float x = frame2 / m_plug.frame_num;
						for (int rotate_z_m90 = 2; rotate_z_m90 > 0; rotate_z_m90--)
						{
							var life = 45f + m_rand.GetFloatSymmetry(15f);
							// t is how many frames this burst lags behind now; a particle whose
							// life would already be over is not spawned.
							var t = -m_emit_frame;
							if (t <= life)
							{
								Ptcl ptcl = null;
								int j = m_find_x;
								int k = m_find_y;
								// Round-robin search for a free slot that starts at the saved
								// cursor and wraps across both blocks; i bounds the scan, so a
								// full pool ends with ptcl null.
								for (int i = 32; i > 0; )
								{
									var block = m_blocks[k];
									for (; j < 16; j++, i--)
									{
										if (block.ptcls[j].frame == 3.402823E+38f)
										{
											ptcl = block.ptcls[j];
											block.use_count++;
											m_active_num++;
											m_find_x = j + 1;
											m_find_y = k;
											i = 0;
											break;

										}
									}
									j = 0;
									if (++k >= 2) k = 0;
								}
								// These assignments replace the cursor set on a hit, so the next
								// search starts at slot 0 of the block after the one where this
								// search stopped.
								m_find_x = j;
								m_find_y = k;
								// Pool full: this particle is dropped.
								if (ptcl == null) continue;


								ptcl.life = life;
								// A negative frame records the lag, and the first update turns it
								// into a positive age of t frames in a single step.
								ptcl.frame = -t;
								ptcl.init_pos = emit_pos;
								// 出現位置
								var rotate0 = m_rand.GetFloat(3.141593f);
								float r, w;
								rymSinCos.Get(rotate0, out r, out w);
								var distance = m_rand.GetFloat();
								// The square root of a uniform value spreads points evenly over
								// the disc's area instead of bunching them at the centre; x and y
								// then get radii 0.1 and 0.5.
								distance = rymUtil.FastSqrt(distance);
								ptcl.pos.x = 0.1f * distance * r;
								ptcl.pos.y = 0.5f * distance * w;
								distance *= 1.570796f;
								float v, u;
								rymSinCos.Get(distance, out v, out u);
								distance = m_rand.GetFloatSymmetry();
								// Folding to ±(1 - d²) keeps the sign but pushes the value towards
								// ±1, so z favours the outer ends of its range.
								if (distance >= 0f)
									distance = 1f - distance * distance;
								else
									distance = -1f + distance * distance;
								ptcl.pos.z = 0.5f * distance * rymUtil.FastSqrt(u);
								var rotate_y_dash = 1.570796f + m_rand.GetFloatSymmetry(4.712389f);
								rymUtil.QuaternionZXY(out ptcl.rot, rotate_y_dash, 0f, 0f);
								// Speed points away from the origin along the spawn offset, then
								// gets a random tilt of up to 0.523599 radians on each axis.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f));
								// スケール等
								float scale_x, scale_y;
								// Base size is 1 ± 0.25, the same on both axes.
								var init_scale = m_rand.GetFloatSymmetry(0.25f) + 1f;
								scale_x = init_scale;
								scale_y = init_scale;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								// 汎用数値
								ptcl.unique = m_rand.GetUIntMax();
							}
						}
						m_emit_frame += 2f;
					}
				}
			}
			Update_PtclFromPlug(elapsed_frame);
		}
		void Update_PtclFromPlug(float elapsed_frame)
		{
			Vector3 plug_pos;
			Vector3 plug_scale;
			Vector3 ptcl_pos;
			Vector3 bb_axis_x;
			Vector3 bb_axis_y;
			Quaternion ptcl_rot;
			rymMatrix3x3 rot_matrix;
			bool use_plug_scale = GetTRS(out plug_pos, out ptcl_rot, out plug_scale, out rot_matrix, out ptcl_pos, out bb_axis_x, out bb_axis_y);
			var calcFrame = elapsed_frame > 0f;
			var changeable_uvs = new Vector2(0f, 0f);
			var minus_changeable_uvs = new Vector2(1f, 1f);
			var add_uv = new Vector2();
			var default_uvs = new Vector2();
			var change_color = m_plug.real_color;
			var calced_color = new Color();
			// Forcing this true makes defined_update_color true, so the full colour, including the
			// faded alpha, is written every frame.
			m_update_color = true;
			calced_color.r = change_color.r * 0.502935f;
			calced_color.g = change_color.g * 0.502935f;
			calced_color.b = change_color.b * 0.491194f;
			var defined_update_color = m_plug.update_color || m_update_color;
			var billboard_rot = new Quaternion();
			var billboard_scale = new Vector3(1f, 1f, 1f);
			var uvs = m_uvs;
			var colors = m_colors;
			foreach (var block in m_blocks)
			{
				if (block == null) break;
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					// use_count is a local copy, so the loop can break as soon as every live slot
					// in the block has been visited.
					for (int k = 15; k >= 0; k--)
					{
						Ptcl ptcl = block.ptcls[k];
						if (ptcl.frame != 3.402823E+38f)
						{
							int idx_top = block.idx_top + (k << 2);
							float elapsed;
							float life_rate;
							float frame;
							if (calcFrame)
							{
								// A newly spawned particle holds a negative lag; it jumps straight
								// to that age instead of adding elapsed_frame.
								if (ptcl.frame >= 0f)
								{
									elapsed = elapsed_frame;
									ptcl.frame += elapsed;
								}
								else
								{
									elapsed = -ptcl.frame;
									ptcl.frame = elapsed;
								}
								// Expired: the quad is cleared, the slot goes back to the pool and
								// both counters drop.
								if (ptcl.frame > ptcl.life)
								{
									ClearVtx(idx_top);
									ptcl.frame = 3.402823E+38f;
									block.use_count--;
									m_active_num--;
									if (--use_count == 0) break;
									continue;
								}
								frame = ptcl.frame;
								life_rate = frame / ptcl.life;
								float rate;
								var ratio = life_rate;
								// The ease-out curve -r(r-2) rises from 0 to 1, so rate falls from
								// 0.04 to 0 and the particle slows to a stop. Example: life_rate
								// 0.5 gives ratio 0.75 and rate 0.01 per frame.
								ratio = -ratio*(ratio-2);
								rate = 0.04f + -0.04f*ratio;
								elapsed *= rate;
								ptcl.pos.x += ptcl.speed.x * elapsed;
								ptcl.pos.y += ptcl.speed.y * elapsed;
								ptcl.pos.z += ptcl.speed.z * elapsed;
							}
							else
							{
								// With no elapsed time the particle is neither aged nor moved,
								// only redrawn.
								frame = ptcl.frame;
								life_rate = frame / ptcl.life;
							}
							billboard_rot = ptcl.rot;
							float scale_x;
							float scale_y;
							{
							   	var ratio = life_rate;
							   	// Size falls from 1 to 0.5 over the first tenth of life, then
							   	// grows back to 1 by the end. Example: life_rate 0.55 maps to 0.45
							   	// × 1.111 = 0.5, so the factor is 0.75.
							   	if(ratio<0.1f){
							    	ratio *= 1.000000E+01f;
							    	scale_x = 1f+-5.000000E-01f*ratio;
							    	scale_y = scale_x;
							   	}else{
							    	ratio = (ratio-1.000000E-01f)*1.111111E+00f;
							    	scale_x = 5.000000E-01f+5.000000E-01f*ratio;
							    	scale_y = scale_x;
							   	}
							}
							billboard_scale.x = ptcl.scale_x * scale_x;
							billboard_scale.y = ptcl.scale_y * scale_y;
							float t;
							{
							    var ratio = life_rate;
							    // Alpha rises from 0 to 1 over the first fifth of life, then falls
							    // back to 0. Example: life_rate 0.6 gives 0.4 × 1.25 = 0.5, so t =
							    // 0.5.
							    if(ratio<0.2f){
							     ratio *= 5f;
							     t = ratio;
							    }else{
							     ratio = (ratio-2.000000E-01f)*1.250000E+00f;
							     t = 1f-ratio;
							    }
							}
							calced_color.a = change_color.a * t;
							uint unique = ptcl.unique;
							// Bits 16 and 17 each swap which of 0 and 1 goes to add_uv and which
							// to default_uvs, so each particle gets one of four UV pairings.
							if ((unique & 65536u) == 0u)
							{
								add_uv.x = minus_changeable_uvs.x;
								default_uvs.x = changeable_uvs.x;
							}
							else
							{
								add_uv.x = changeable_uvs.x;
								default_uvs.x = minus_changeable_uvs.x;
							}
							if ((unique & 131072u) == 0u)
							{
								add_uv.y = minus_changeable_uvs.y;
								default_uvs.y = changeable_uvs.y;
							}
							else
							{
								add_uv.y = changeable_uvs.y;
								default_uvs.y = minus_changeable_uvs.y;
							}
							if (use_plug_scale)
							{
								ptcl_pos.x = ptcl.pos.x * plug_scale.x;
								ptcl_pos.y = ptcl.pos.y * plug_scale.y;
								ptcl_pos.z = ptcl.pos.z * plug_scale.z;
							}
							else
							{
								ptcl_pos = ptcl.pos;
							}
							// The offset is scaled by the plug scale only when GetTRS returns
							// true, and it is then rotated by the plug rotation.
							rot_matrix.GetRotate(out ptcl_pos, ref ptcl_pos);
							ptcl_pos.x += plug_pos.x;
							ptcl_pos.y += plug_pos.y;
							ptcl_pos.z += plug_pos.z;
							Rot2VecBB(out bb_axis_x, out bb_axis_y, ref billboard_rot);
							// Subtracting plug_pos again leaves SetVtxPos with the rotated offset
							// relative to the plug.
							ptcl_pos.x -= plug_pos.x;
							ptcl_pos.y -= plug_pos.y;
							ptcl_pos.z -= plug_pos.z;
							// The billboard axes are sized by the particle's own scale times the
							// plug scale.
							float t2 = billboard_scale.x * plug_scale.x;
							float t3 = billboard_scale.y * plug_scale.y;
							bb_axis_x.x = bb_axis_x.x * t2;
							bb_axis_x.y = bb_axis_x.y * t2;
							bb_axis_x.z = bb_axis_x.z * t2;
							bb_axis_y.x = bb_axis_y.x * t3;
							bb_axis_y.y = bb_axis_y.y * t3;
							bb_axis_y.z = bb_axis_y.z * t3;
							SetVtxPos(idx_top, ref ptcl_pos, ref bb_axis_x, ref bb_axis_y);
							SetVtxUV(uvs, idx_top, ref add_uv, ref default_uvs);
							if (defined_update_color)
							{
								SetVtxColor(colors, idx_top, ref calced_color);
							}
							else
							{
								SetVtxAlpha(colors, idx_top, ref calced_color);
							}
							if (--use_count == 0) break;
						}
					}
				}
			}
		}
	}
}
