using UnityEngine;
using rhyme;
#if NETFX_CORE
using uint = System.UInt32;
#endif

namespace eel
{
	[UnityEngine.AddComponentMenu("EeL/EeL_btl_bp_blue_01")]
	public class EeL_btl_bp_blue_01 : rymFXScript
	{
		private static string B = "BAMyAAMAAzEAAwACMWMyAAI1YzIAgYEHZWZfcGllY2Vhbm1fYwAHZWZfZmxhcmVfZAAHZWZfd2luZF9hAIEeAAAACQAAABQAAAADAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwQAAAAAAAAAgD8AAAAAAAAAABAnAAAAAAAAsKoqPwAAAAAAAAAA+CoBAFwrAAAAAABBAAAAAAAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAADgLgIAqC8BAAAAAACoLwIAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAMgyAQAsMwAAAAAAAAEAAAAWTgAAFk4AALBPAQAAAAAAAQEAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfNTI0AAAwdQAA";

		protected override void IS()
		{
			base._init(B);
		}

		protected override rhyme.rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
				case 0:
					return new EeL_btl_bp_blue_01p0();
				case 1:
					return new EeL_btl_bp_blue_01p1();
				case 2:
					return new EeL_btl_bp_blue_01p2();
				case 3:
					return new EeL_btl_bp_blue_01p3();
			}

			return null;
		}

		public override uint GetStamp()
		{
			return (uint)2014071712L;
		}

		public override string GetName()
		{
			return "EeL_btl_bp_blue_01";
		}
	}

	internal class EeL_btl_bp_blue_01p0 : rymFXParticle2Base
	{
		private Block[] m_blocks = new Block[1];
		public EeL_btl_bp_blue_01p0() : base(0) { }

		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			public float frame = float.MaxValue;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public Vector3 fv0;
			public float w0;
			public float w1;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
					ptcls[i] = new Ptcl();
			}
		}

		private static readonly Vector2[] ms_uvs = new Vector2[] {
				new Vector2( 0f, 0.5f ),
				new Vector2( 0.5f, 0.5f ),
				new Vector2( 0f, 0f ),
				new Vector2( 0.5f, 0f ),
		};

		public override void Init()
		{
			m_max_ptcl_num = 15;

			Vector2[] uv = new Vector2[]
			{
				new Vector2( 0f, 0f ),
				new Vector2( 0f, 0f ),
				new Vector2( 0f, 0f ),
				new Vector2( 0f, 0f ),
			};

			this.SetTwoColors(new Color(0.252446f, 0f, 0f, 0f), 1f, 2f);
			this.InitMesh(16, new Color(1f, 0.252446f, 0.377691f, 1f) * m_plug.real_color, uv);

			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			UpdateEmit(elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void UpdateEmit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;
			bool is_emit = m_plug.IsEnable(cur_frame);

			if (is_emit && this.CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 em_pos = m_plug.transform.position;
					Quaternion em_rot = m_plug.transform.rotation;
					rymMatrix3x3 em_rot_mtx = new rymMatrix3x3();
					em_rot_mtx.FromQuaternion(ref em_rot);

					Vector3 lscale = m_plug.transform.lossyScale;
					if (Mathf.Abs(1f - lscale.x) < 1e-6f && Mathf.Abs(1f - lscale.y) < 1e-6f && Mathf.Abs(1f - lscale.z) < 1e-6f)
					{
						lscale.x = float.MaxValue;
					}

					while (m_emit_frame <= 0f)
					{
						float work = frame;
						float param = work / m_plug.frame_num;
						{
							float offset_frame = -m_emit_frame;
							{
								float life = 30f + m_rand.GetFloatSymmetry(15f);
								if (!(offset_frame > life))
								{
									Ptcl ptcl = null;

									int i = m_find_x;
									int j = m_find_y;
									for (int count = 16; count > 0; )
									{
										Block block = m_blocks[j];
										while (i < 16)
										{
											if (block.ptcls[i].frame == float.MaxValue)
											{
												ptcl = block.ptcls[i];
												block.use_count++;
												m_active_num++;

												m_find_x = i + 1;
												m_find_y = j;
												count = 0;

												break;
											}
											i++;
											count--;
										}
										i = 0;
										j++;
										if (j >= 1)
											j = 0;
									}
									m_find_x = i;
									m_find_y = j;

									if (ptcl != null)
									{
										ptcl.life = life;
										ptcl.frame = -offset_frame;

										ptcl.init_pos = em_pos;
										ptcl.init_rot = em_rot_mtx;
										{
											ptcl.init_rot.GetRotate(out ptcl.fv0, 0f, -0.1f, 0f);
											if (lscale.x != float.MaxValue)
											{
												ptcl.fv0.x *= lscale.x;
												ptcl.fv0.y *= lscale.y;
												ptcl.fv0.z *= lscale.z;
											}
										}

										{
											float rad = m_rand.GetFloat(0.349066f) + 1.308997f;
											ptcl.pos.x = rymSinCos.Sin(rad) * 5f;
											ptcl.pos.y = rymSinCos.Cos(rad) * 10f;
											ptcl.pos.z = 0f;
										}
										ptcl.pos.y += m_rand.GetFloatSymmetry(4f);

										{
											float ang = m_rand.GetFloatSymmetry(6.283185f);
											rymUtil.QuaternionZXY(out ptcl.rot, ang, 0f, 0f);
										}

										ptcl.speed = ptcl.pos;
										ptcl.speed.Normalize();

										{
											float speed;
											do
											{
												float t = param;
												if (t < 0.5f)
												{
													t *= 2f;
													speed = 20f + -10f * t + m_rand.GetFloatSymmetry(4f * t);
													break;
												}
												t = (t - 0.5f) * 2f;
												speed = 10f + m_rand.GetFloatSymmetry(4f);
											} while (false);

											ptcl.speed.x = ptcl.speed.x * speed;
											ptcl.speed.y = ptcl.speed.y * speed;
											ptcl.speed.z = ptcl.speed.z * speed;
										}

										{
											float size;
											{
												float ds = m_rand.GetFloatSymmetry(7.5f);
												size = 10f + ds;
											}

											ptcl.scale_x = ptcl.scale_y = size;
										}

										ptcl.unique = m_rand.GetUIntMax();
										ptcl.w0 = 0f;
										ptcl.w1 = m_rand.GetFloatSymmetry(6.283185f);

										ptcl.unique = (ptcl.unique & 0xffff0000U) | ((ptcl.unique & 0xffff) % 4U);
									}
								}
							}
						}

						m_emit_frame++;
					}
				}
			}

			UpdatePos(elapsed_frame);
		}

		private void UpdatePos(float elapsed_frame)
		{
			Vector3 trans, vec0, vec1, vec_x, vec_y;
			Quaternion rot0;
			rymMatrix3x3 rot_mtx;
			bool is_scaled = this.GetTRS(out trans, out rot0, out vec1, out rot_mtx, out vec0, out vec_x, out vec_y);

			bool update_frame = elapsed_frame > 0f;
			Vector2 vec_zero = new Vector2(0f, 0f);
			Vector2 vec_uv = new Vector2(1f, 1f);
			Vector2 fuv0 = new Vector2();
			Vector2 fuv1 = new Vector2();

			Color ptcl_color = new Color(m_plug.real_color.r, m_plug.real_color.g * 0.252446f, m_plug.real_color.b * 0.377691f, m_plug.real_color.a);
			bool update_color = m_plug.update_color || m_update_color;

			Quaternion ref_rot = new Quaternion();
			Vector3 ref_scale = new Vector3(1f, 1f, 1f);

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach (var block in m_blocks)
			{
				if (block == null) break;
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int i = 15; i >= 0; i--)
					{
						Ptcl ptcl = block.ptcls[i];
						if (ptcl.frame != float.MaxValue)
						{
							int idx = block.idx_top + (i << 2);
							float elapsed;
							float param;
							if (update_frame)
							{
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

								if (ptcl.frame > ptcl.life)
								{
									this.ClearVtx(idx);

									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;

									if (--use_count == 0)
									{
										break;
									}
									continue;
								}

								param = (ptcl.frame);
								param /= ptcl.life;
								{
									{
										float scale = (1f + -0.8f * param);
										elapsed *= scale;
									}
									ptcl.pos.x += ptcl.speed.x * elapsed;
									ptcl.pos.y += ptcl.speed.y * elapsed;
									ptcl.pos.z += ptcl.speed.z * elapsed;
								}
							}
							else
							{
								param = (ptcl.frame);
								param /= ptcl.life;
							}
							{
								float rot_z = ptcl.w0 + (ptcl.w1 - ptcl.w0) * param;
								rymUtil.QuaternionZXY(out ref_rot, rot_z, 0f, 0f);
								rymUtil.QuaternionMul(ref ref_rot, ref ptcl.rot);
							}
							{
								float scale_x;
								float scale_y;
								{
									float work = param;
									work = -work * (work - 2f);
									scale_x = (1f + -0.5f * work);
									scale_y = (1f + -0.5f * work);
								}
								ref_scale.x = ptcl.scale_x * scale_x;
								ref_scale.y = ptcl.scale_y * scale_y;
							}
							if ((ptcl.unique & 0x10000U) == 0u)
							{
								fuv0.x = vec_uv.x; fuv1.x = vec_zero.x;
							}
							else
							{
								fuv0.x = vec_zero.x; fuv1.x = vec_uv.x;
							}

							if ((ptcl.unique & 0x20000U) == 0u)
							{
								fuv0.y = vec_uv.y; fuv1.y = vec_zero.y;
							}
							else
							{
								fuv0.y = vec_zero.y; fuv1.y = vec_uv.y;
							}

							uint v_idx = (ptcl.unique & 0xffffU);
							if ((ptcl.unique & 0x10000U) == 0u)
							{
								fuv0.x = fuv0.x - (1f - ms_uvs[v_idx].x) + 0.5f;
								fuv1.x = fuv0.x - 0.5f;
							}
							else
							{
								fuv0.x = fuv0.x + (ms_uvs[v_idx].x);
								fuv1.x = fuv0.x + 0.5f;
							}

							if ((ptcl.unique & 0x20000U) == 0u)
							{
								fuv0.y = fuv0.y - (1f - ms_uvs[v_idx].y) + 0.5f;
								fuv1.y = fuv0.y - 0.5f;
							}
							else
							{
								fuv0.y = fuv0.y + (ms_uvs[v_idx].y);
								fuv1.y = fuv0.y + 0.5f;
							}

							if (is_scaled)
							{
								vec0.x = ptcl.pos.x * vec1.x;
								vec0.y = ptcl.pos.y * vec1.y;
								vec0.z = ptcl.pos.z * vec1.z;
							}
							else
							{
								vec0 = ptcl.pos;
							}

							ptcl.init_rot.GetRotate(out vec0, ref vec0);

							vec0.x = vec0.x + ptcl.init_pos.x;
							vec0.y = vec0.y + ptcl.init_pos.y;
							vec0.z = vec0.z + ptcl.init_pos.z;

							float fcnt = (ptcl.frame);
							if (1f <= fcnt)
							{
								fcnt--;
								float f = fcnt * 0.5f * (fcnt + 1f);
								vec0.x = vec0.x + f * ptcl.fv0.x;
								vec0.y = vec0.y + f * ptcl.fv0.y;
								vec0.z = vec0.z + f * ptcl.fv0.z;
							}

							this.Rot2Vec(out vec_x, out vec_y, ref ref_rot);

							vec0.x = vec0.x - trans.x;
							vec0.y = vec0.y - trans.y;
							vec0.z = vec0.z - trans.z;

							float s1 = ref_scale.x * vec1.x;
							float s2 = ref_scale.y * vec1.y;
							vec_x.x = vec_x.x * s1;
							vec_x.y = vec_x.y * s1;
							vec_x.z = vec_x.z * s1;

							vec_y.x = vec_y.x * s2;
							vec_y.y = vec_y.y * s2;
							vec_y.z = vec_y.z * s2;

							this.SetVtxPos(idx, ref vec0, ref vec_x, ref vec_y);
							rymFXParticle2Base.SetVtxUV(uvs, idx, ref fuv0, ref fuv1);

							if (update_color)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx, ref ptcl_color);
							}

							if (--use_count == 0)
								break;
						}
					}
				}
			}
		}
	}
}
