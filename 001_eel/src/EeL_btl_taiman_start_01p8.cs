using UnityEngine;
using rhyme;
namespace eel
{
	/// <summary>
	/// Emitter layer that draws the atlas tile at UV (0.5,0)-(0.75,0.25). It keeps at most 16 quad
	/// slots in one block, and a slot whose frame is float.MaxValue is free.
	/// </summary>
	class EeL_btl_taiman_start_01p8 : rymFXParticle2Base
	{
		private Block[] m_blocks = new Block[1];

		public EeL_btl_taiman_start_01p8() : base(12)
		{
			return;
		}

		public override void Init()
		{
			// Only one particle is expected at a time, because each one lives 150 frames and a new
			// one is emitted every 200 frames.
			this.m_max_ptcl_num = 1U;
			Vector2[] array = new Vector2[]
			{
				new Vector2(0.5f, 0f),
				new Vector2(0.75f, 0f),
				new Vector2(0.5f, 0.25f),
				new Vector2(0.75f, 0.25f)
			};
			// The quad covers 16 slots, with four vertices per slot, all using this one atlas
			// tile.
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, array);
			this.m_blocks[0] = new Block(0);
			return;
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			// The vertex array is assigned back after the update so the mesh picks up the
			// positions written in P.
			this.m_mesh.vertices = this.m_verts;
			return;
		}

		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float num = cur_frame - this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
			if (flag && base.CanEmit())
			{
				// The countdown can go past zero by several intervals on a long frame. The loop
				// below then emits once per missed interval.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					for (; this.m_emit_frame <= 0f; this.m_emit_frame += 200f)
					{
						float num2 = num;
						float num3 = num2 / this.m_plug.frame_num;
						float num4 = -this.m_emit_frame;
						// A particle that is overdue by more than its 150-frame life would already
						// be dead, so no slot is taken for it.
						if (num4 <= 150f)
						{
							Ptcl ptcl = null;
							int i = this.m_find_x;
							int j = this.m_find_y;
							int k = 16;
							// The search checks all 16 slots once, starting after the last slot
							// handed out. With one block, j always wraps back to 0.
							while (k > 0)
							{
								Block block = this.m_blocks[j];
								while (i < 16)
								{
									if (block.ptcls[i].frame == 3.40282347E+38f)
									{
										ptcl = block.ptcls[i];
										block.use_count++;
										this.m_active_num++;
										this.m_find_x = i + 1;
										this.m_find_y = j;
										k = 0;
										break;
									}
									i++;
									k--;
								}
								i = 0;
								if (++j >= 1)
								{
									j = 0;
								}
							}
							this.m_find_x = i;
							this.m_find_y = j;
							// When every slot is busy, this emission is dropped.
							if (ptcl == null)
							{
								continue;
							}
							// The frame is stored negated to mark it as new. On its first update,
							// P sets the age to the overdue amount instead of adding
							// elapsed_frame.
							ptcl.frame = -num4;
							ptcl.init_pos = position;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
						}
					}
				}
			}
			this.P(elapsed_frame);
			return;
		}

		private void P(float elapsed_frame)
		{
			Vector3 vector;
			Vector3 vector2;
			Vector3 vector3;
			Quaternion quaternion;
			rymMatrix3x3 rymMatrix3x;
			Vector3 vector4;
			Vector3 vector5;
			bool trs = base.GetTRS(out vector, out quaternion, out vector2, out rymMatrix3x, out vector3, out vector4, out vector5);
			bool flag = elapsed_frame > 0f;
			Color real_color = this.m_plug.real_color;
			var base_color = default(Color);
			this.m_update_color = true;
			base_color.r = real_color.r;
			base_color.g = real_color.g;
			base_color.b = real_color.b;
			Color show_color = base_color;
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			Vector3 vector7 = new Vector3(1f, 0f, 0f);
			Vector3 vector8 = new Vector3(0f, 1f, 0f);
			Vector3 vector9 = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			for (int i = 0; i < this.m_blocks.Length; i++)
			{
				Block block = this.m_blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					// The loop stops early once every live slot counted in use_count has been
					// visited.
					for (int j = 15; j >= 0; j--)
					{
						Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.40282347E+38f)
						{
							// Each slot owns four consecutive vertices, so slot 3 starts at vertex
							// 12.
							int index_top = block.index_top + (j << 2);
							float num;
							// With zero elapsed time the particles neither age nor expire, and are
							// only redrawn.
							if (flag)
							{
								float num2;
								if (ptcl.frame >= 0f)
								{
									num2 = elapsed_frame;
									ptcl.frame += num2;
								}
								else
								{
									num2 = -ptcl.frame;
									ptcl.frame = num2;
								}
								if (ptcl.frame > 150f)
								{
									base.ClearVtx(index_top);
									ptcl.frame = 3.40282347E+38f;
									block.use_count--;
									this.m_active_num--;
									if (--use_count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									float frame = ptcl.frame;
									// This maps an age of 0 to 150 frames onto about 0 to 1.
									num = frame * 0.006667f;
								}
							}
							else
							{
								float frame = ptcl.frame;
								num = frame * 0.006667f;
							}
							Vector3 vector10 = vector7;
							Vector3 vector11 = vector8;
							float num3;
							float num4;
							float num5;
							float num6 = num;
							// Over the first tenth of its life (15 frames) the quad shrinks from
							// 20x to 1x. At frame 7.5 the progress is 0.05, so u is 0.5, the scale
							// is 10.5 and the size is 756 units.
							if (num6 < 0.1f)
							{
								num6 *= 10f;
								num3 = 20f + -19f * num6;
								num4 = 20f + -19f * num6;
								num5 = 1f - num6;
							}
							else
							{
								num6 = (num6 - 0.1f) * 1.1111112f;
								num3 = 1f;
								num4 = 1f;
								num5 = 0f;
							}
							vector9.x = 72f * num3;
							vector9.y = 72f * num4;
							float num7;
							float num8 = num;
							// Alpha rises linearly over the same 15 frames, then stays at the plug
							// color's alpha.
							if (num8 < 0.1f)
							{
								num8 *= 10f;
								num7 = num8;
							}
							else
							{
								num8 = (num8 - 0.1f) * 1.1111112f;
								num7 = 1f;
							}
							show_color.a = real_color.a * num7;
							if (trs)
							{
								vector3.x = ptcl.pos.x * vector2.x;
								vector3.y = ptcl.pos.y * vector2.y;
								vector3.z = ptcl.pos.z * vector2.z;
							}
							else
							{
								vector3 = ptcl.pos;
							}
							rymMatrix3x.GetRotate(out vector3, ref vector3);
							base.Rot2Vec(ref vector10, ref vector11, ref rymMatrix3x);
							vector3.x += vector.x;
							vector3.y += vector.y;
							vector3.z += vector.z;
							vector3.x -= vector.x;
							vector3.y -= vector.y;
							vector3.z -= vector.z;
							// The base size of 72 is multiplied by the transform's scale on each
							// axis.
							float num9 = vector9.x * vector2.x;
							float num10 = vector9.y * vector2.y;
							vector10.x *= num9;
							vector10.y *= num9;
							vector10.z *= num9;
							vector11.x *= num10;
							vector11.y *= num10;
							vector11.z *= num10;
							base.SetVtxPos(index_top, ref vector3, ref vector10, ref vector11);
							if (flag2)
							{
								rymFXParticle2Base.SetVtxColor(colors, index_top, ref show_color);
							}
							else
							{
								rymFXParticle2Base.SetVtxAlpha(colors, index_top, ref show_color);
							}
							if (--use_count == 0)
							{
								break;
							}
						}
					}
				}
			}
			return;
		}

		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = 3.40282347E+38f;
		}

		private class Block
		{
			public int use_count;
			public int index_top;
			public Ptcl[] ptcls;

			public Block(int idx)
			{
				this.ptcls = new Ptcl[16];
				this.index_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new Ptcl();
				}
			}
		}
	}
}
