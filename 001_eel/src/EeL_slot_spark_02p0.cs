/*
 * Spawns spark quads while the plug is enabled, one per frame of elapsed time, each starting at a
 * random point on a flat ellipse 40 wide and 10 tall around the emitter and moving along a
 * randomly tilted, randomly scaled up vector. Update calls ProcEmit, which claims free slots in
 * the single 16-slot Block and sets their start values, and ProcEmit ends by calling ProcAnim.
 * ProcAnim ages each live particle, frees it once past its life, and writes its quad's positions
 * and colours into the base-class buffers. Update then copies m_verts into the mesh. A slot is
 * free while its frame is float.MaxValue.
 */
namespace eel
{
	internal class EeL_slot_spark_02p0 : rhyme.rymFXParticle2Base
	{
		private class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks the slot as free. A negative value marks a particle that was
			/// just emitted with a backdated age. ProcAnim makes that value positive on its next
			/// update.
			/// </summary>
			public float frame = float.MaxValue;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			public float life;
			public UnityEngine.Vector3 speed;
			public UnityEngine.Quaternion rot;
			public float scale_x;
			public float scale_y;
			public float w0;
			public float w1;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;

			/// <summary>
			/// Each slot owns four consecutive vertices starting at idx_top, so the 16 slots need
			/// the 16 quads that Init creates.
			/// </summary>
			public EeL_slot_spark_02p0.Ptcl[] ptcls = new EeL_slot_spark_02p0.Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new EeL_slot_spark_02p0.Ptcl();
				}
			}
		}

		private EeL_slot_spark_02p0.Block[] m_blocks = new EeL_slot_spark_02p0.Block[1];

		public EeL_slot_spark_02p0() : base(0)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 15u;
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
			{
				new UnityEngine.Vector2(0f, 0f),
				new UnityEngine.Vector2(1f, 0f),
				new UnityEngine.Vector2(0f, 1f),
				new UnityEngine.Vector2(1f, 1f)
			};
			// This creates 16 quads with the same corner UVs and the plug colour, which is enough
			// for the one block of 16 slots.
			InitMesh(16, UnityEngine.Color.white * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new EeL_slot_spark_02p0.Block(i * 64);
			}
		}

		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			ProcEmit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
		}

		private void ProcEmit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float time = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable(cur_frame);
			if (is_enable && CanEmit())
			{
				// m_emit_frame is a countdown that carries over between frames. For example, with
				// 0.5 left and 2.5 elapsed it drops to -2, and the loop below emits at -2, -1 and
				// 0, which gives three sparks with ptcl_frame 2, 1 and 0.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					UnityEngine.Vector3 emit_pos = m_plug.transform.position;
					for (; m_emit_frame <= 0f; m_emit_frame += 1f)
					{
						float frame = time;
						float t = frame / m_plug.frame_num;
						float ptcl_frame = -m_emit_frame;
						// The life is 30 frames plus a random offset from GetFloatSymmetry(15f).
						// An emission that is already older than its own life is skipped without
						// taking a slot.
						float life = 30f + m_rand.GetFloatSymmetry(15f);
						if (ptcl_frame <= life)
						{
							EeL_slot_spark_02p0.Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							int find_max = 16;
							// The loop looks at up to 16 slots, starting from the stored cursor,
							// for one whose frame is float.MaxValue. Claiming a slot raises both
							// the block's use_count and m_active_num, and ProcAnim lowers both
							// again when the particle expires.
							while (find_max > 0)
							{
								EeL_slot_spark_02p0.Block block = m_blocks[find_y];
								while (find_x < 16)
								{
									if (block.ptcls[find_x].frame == float.MaxValue)
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										m_active_num += 1;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										find_max = 0;
										break;
									}
									find_x++;
									find_max--;
								}
								find_x = 0;
								find_y++;
								if (find_y >= 1)
								{
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if (ptcl != null)
							{
								ptcl.life = life;
								// Storing the age as a negative number tells ProcAnim to advance
								// this particle by its backdated age on its first step, instead of
								// by elapsed_frame.
								ptcl.frame = -ptcl_frame;
								ptcl.init_pos = emit_pos;
								float angle = m_rand.GetFloat(rhyme.rymUtil.PI2);
								// Sin is scaled by 20 and Cos by 5, so the start point lies on an
								// ellipse with x in the range -20 to 20 and y in the range -5 to
								// 5.
								ptcl.pos.x = rhyme.rymSinCos.Sin(angle) * 20f;
								ptcl.pos.y = rhyme.rymSinCos.Cos(angle) * 5f;
								ptcl.pos.z = 0f;
								rhyme.rymUtil.QuaternionZXY(out ptcl.rot, m_rand.GetFloatSymmetry(rhyme.rymUtil.PI2), 0f, 0f);
								ptcl.speed.x = 0f;
								ptcl.speed.y = 1f;
								ptcl.speed.z = 0f;
								// The unit +Y velocity is turned by three random angles and then
								// multiplied by 1 plus GetFloatSymmetry(1f).
								rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(rhyme.rymUtil.PI_2), m_rand.GetFloatSymmetry(rhyme.rymUtil.PI_2), m_rand.GetFloatSymmetry(rhyme.rymUtil.PI_2));
								float speed_scale = 1f + m_rand.GetFloatSymmetry(1f);
								ptcl.speed.x *= speed_scale;
								ptcl.speed.y *= speed_scale;
								ptcl.speed.z *= speed_scale;
								float size_offset = m_rand.GetFloatSymmetry(12.5f);
								float scale_x = 25f * 2f + size_offset;
								float scale_y = 25f * 2f + size_offset;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								ptcl.w0 = 0f;
								ptcl.w1 = m_rand.GetFloatSymmetry(0.785398f);
							}
						}
					}
				}
			}
			ProcAnim(elapsed_frame);
		}

		private void ProcAnim(float elapsed_frame)
		{
			UnityEngine.Vector3 emit_pos;
			UnityEngine.Vector3 scale;
			UnityEngine.Quaternion emit_rot;
			rhyme.rymMatrix3x3 emit_mtx;
			UnityEngine.Vector3 pos;
			UnityEngine.Vector3 vx;
			UnityEngine.Vector3 vy;
			bool is_scaled = GetTRS(out emit_pos, out emit_rot, out scale, out emit_mtx, out pos, out vx, out vy);
			bool is_update = elapsed_frame > 0f;
			UnityEngine.Color real_color = m_plug.real_color;
			UnityEngine.Color color = new UnityEngine.Color();
			m_update_color = true;
			color.r = real_color.r;
			color.g = real_color.g;
			color.b = real_color.b;
			// Because m_update_color is set to true just above, is_update_color is true, and each
			// live quad gets its full colour written every call.
			bool is_update_color = m_plug.update_color || m_update_color;
			UnityEngine.Quaternion rot = new UnityEngine.Quaternion();
			UnityEngine.Vector3 size = new UnityEngine.Vector3(1f, 1f, 1f);
			UnityEngine.Vector2[] uvs = m_uvs;
			UnityEngine.Color[] colors = m_colors;
			foreach (EeL_slot_spark_02p0.Block block in m_blocks)
			{
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int count = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_slot_spark_02p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							// The j << 2 term gives four vertices per slot. For example, slot 3 in
							// the block at idx_top 0 starts at vertex 12.
							int vtx = block.idx_top + (j << 2);
							float frame;
							float t;
							float time;
							if (is_update)
							{
								// An older particle moves by elapsed_frame. A particle emitted
								// this step catches up by its backdated age, and its frame becomes
								// that positive age.
								if (ptcl.frame >= 0f)
								{
									frame = elapsed_frame;
									ptcl.frame += frame;
								}
								else
								{
									frame = -ptcl.frame;
									ptcl.frame = frame;
								}
								if (ptcl.frame > ptcl.life)
								{
									// ClearVtx resets the slot's quad, and setting frame to
									// MaxValue returns the slot to the free pool. count keeps
									// track of how many used slots are still left to visit.
									ClearVtx(vtx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									count--;
									if (count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									time = ptcl.frame;
									t = time / ptcl.life;
									float ease = t;
									float step_rate = ease;
									// ease is t(2−t) and step_rate is 2 − ease, so the movement
									// per frame falls from 2 times speed at birth to 1 times speed
									// at death. At t = 0.5, ease is 0.75 and step_rate is 1.25.
									ease = -ease * (ease - 2f);
									step_rate = 2f - ease;
									frame *= step_rate;
									ptcl.pos.x += ptcl.speed.x * frame;
									ptcl.pos.y += ptcl.speed.y * frame;
									ptcl.pos.z += ptcl.speed.z * frame;
								}
							}
							else
							{
								time = ptcl.frame;
								t = time / ptcl.life;
							}
							float spin = ptcl.w0 + (ptcl.w1 - ptcl.w0) * t;
							rhyme.rymUtil.QuaternionZXY(out rot, spin, 0f, 0f);
							rhyme.rymUtil.QuaternionMul(ref rot, ref ptcl.rot);
							float u = t;
							// u is the same ease-out curve, so the sprite grows from 1x to 2.5x
							// its random base size, which is 50 plus or minus
							// GetFloatSymmetry(12.5f).
							u = -u * (u - 2f);
							float grow_x = 1f + 1.5f * u;
							float grow_y = 1f + 1.5f * u;
							float grow_z = 1f + 1.5f * u;
							size.x = ptcl.scale_x * grow_x;
							size.y = ptcl.scale_y * grow_y;
							float alpha;
							float t_sq = t;
							t_sq *= t_sq;
							// Alpha fades as 1 − t², so at t = 0.5 the quad keeps 0.75 of the
							// plug's alpha.
							alpha = 1f - t_sq;
							color.a = real_color.a * alpha;
							if (is_scaled)
							{
								pos.x = ptcl.pos.x * scale.x;
								pos.y = ptcl.pos.y * scale.y;
								pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							// Offsets the position by emit_pos, builds the axes and then removes
							// emit_pos again, so only the rotation is taken about the effect origin.
							emit_mtx.GetRotate(out pos, ref pos);
							rhyme.rymUtil.QuaternionMul(ref rot, ref emit_rot);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							Rot2Vec(out vx, out vy, ref rot);
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							float width = size.x * scale.x;
							float height = size.y * scale.y;
							vx.x *= width;
							vx.y *= width;
							vx.z *= width;
							vy.x *= height;
							vy.y *= height;
							vy.z *= height;
							SetVtxPos(vtx, ref pos, ref vx, ref vy);
							if (is_update_color)
							{
								rhyme.rymFXParticle2Base.SetVtxColor(colors, vtx, ref color);
							}
							else
							{
								rhyme.rymFXParticle2Base.SetVtxAlpha(colors, vtx, ref color);
							}
							// When count reaches zero, every used slot has been drawn, so the
							// remaining lower slots are not scanned.
							count--;
							if (count == 0)
							{
								break;
							}
						}
					}
				}
			}
		}
	}
}
