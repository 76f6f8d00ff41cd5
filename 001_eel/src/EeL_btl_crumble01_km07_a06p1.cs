using UnityEngine;
using rhyme;

namespace eel
{
// Hash : btl_crumble01_km07_a06
// tag : 視線上のギミッククラッシュ(小超連射)なんかぱらぱらしとるやんけ

internal class EeL_btl_crumble01_km07_a06p1 : rymFXParticle2Base		//added via program : c_num=1
{
		// ptcl
	private class Ptcl
	{
		public Vector3		pos;
		public Vector3		init_pos;
		public float		life;
		public Vector3		speed;
		public Quaternion	rot;
		public float		scale_x;
		public float		scale_y;
		public uint			unique;
			// added via program
		public float		frame = float.MaxValue;
		public Vector3		fv0;
		public Vector3		fv1;
	}

		// block
	private class Block
	{
		public int		use_count;
		public int		idx_top;
		public Ptcl[]	ptcls = new Ptcl[16];

		public Block(int idx)
		{
				// added via program
			this.idx_top = idx;
				// added via program
			for(int i = 0; i < 16; ++i)
			{
				this.ptcls[i] = new Ptcl();
			}
		}

	}

	static Vector2[] ms_uvs =
	{
		new Vector2(0.0f, 0.75f), new Vector2(0.25f, 0.75f), new Vector2(0.5f, 0.75f), new Vector2(0.75f, 0.75f),
		new Vector2(0.0f, 0.50f), new Vector2(0.25f, 0.50f), new Vector2(0.5f, 0.50f), new Vector2(0.75f, 0.50f),
		new Vector2(0.0f, 0.25f), new Vector2(0.25f, 0.25f), new Vector2(0.5f, 0.25f), new Vector2(0.75f, 0.25f),
		new Vector2(0.0f, 0.00f), new Vector2(0.25f, 0.00f), new Vector2(0.5f, 0.00f), new Vector2(0.75f, 0.00f),
	};


    public EeL_btl_crumble01_km07_a06p1() : base(1){}	//added via program
	private Block[]		m_blocks = new Block[4];


	public override void Init()
	{
		this.m_max_ptcl_num = 60;

		Vector2[] uvs = new Vector2[4];

        Color col=new Vector4(1,1,1,1);							col*=m_plug.real_color;
		this.InitMesh(2 << 5, col, uvs);


		for(int i = 0; i < 4; ++i)
		{
			this.m_blocks[i] = new Block(i << 6);
		}
	}



	public override void Update(Camera camera, float elapsed_frame)
	{
			// added via program
		Update(elapsed_frame, m_fx.GetCurFrame() , true);
		this.m_mesh.vertices = this.m_verts;
		this.m_mesh.uv = this.m_uvs;
	}
		// added via program



	private void Update(float elapsed_frame, float cur_frame, bool enable_skip)
	{
			// added via program
		float prev_frame = cur_frame - m_plug.start;
		bool emit = m_plug.IsEnable(cur_frame);

		if(emit && this.CanEmit())
		{
			this.m_emit_frame -=elapsed_frame;
			if(this.m_emit_frame <= 0)
			{
					// added via program
				Vector3 plug_pos = m_plug.transform.position;
				Quaternion plug_rot = m_plug.transform.rotation;
				rymMatrix3x3 plug_mat; plug_mat = new rymMatrix3x3(); plug_mat.FromQuaternion(ref plug_rot);
				Vector3 plug_scale = m_plug.transform.lossyScale;
				if(Mathf.Abs(1.0f - plug_scale.x) < 0.000001f && Mathf.Abs(1.0f - plug_scale.y) < 0.000001f && Mathf.Abs(1.0f - plug_scale.z) < 0.000001f) { plug_scale.x = float.MaxValue; }

					// added via program

                int ptcl_num = 4;

				while(this.m_emit_frame <= 0.0f)
				{
						// added via program
					float cur_enable_frame = prev_frame;
					float elapsed_enable_frame = cur_enable_frame / m_plug.frame_num;



                    for (int j = ptcl_num; j > 0; --j)
					{

                        float ptcl_life = 45.0f + m_rand.GetFloatSymmetry(15.0f);

                        if (-this.m_emit_frame > ptcl_life) { continue; }

                        Ptcl ptcl_data = null;
						int find_x = this.m_find_x;
						int find_y = this.m_find_y;
						for(int count = 64; count > 0; )
						{
							Block block = this.m_blocks[find_y];
							while(find_x < 16)
							{
								if(block.ptcls[find_x].frame == float.MaxValue)
								{
									ptcl_data = block.ptcls[find_x];

										// added via program
									++block.use_count;
                                           ++this.m_active_num;

									this.m_find_x = find_x + 1;
									this.m_find_y = find_y;
									count = 0;
									break;
								}
								++find_x;
								--count;
							}
							find_x = 0;
							if(++find_y >= 4) { find_y = 0; }
						}



						this.m_find_x = find_x;
						this.m_find_y = find_y;
						if(ptcl_data == null) { continue; }

                        ptcl_data.life = ptcl_life;


                        ptcl_data.frame = this.m_emit_frame;

                        ptcl_data.init_pos = plug_pos;
                        plug_mat.GetRotate(out ptcl_data.fv0, 0, 0.04f, -0.04f);
                        if (plug_scale.x != float.MaxValue) { ptcl_data.fv0.x *= plug_scale.x; ptcl_data.fv0.y *= plug_scale.y; ptcl_data.fv0.z *= plug_scale.z; }
                        plug_mat.GetRotate(out ptcl_data.fv1, 0, -0.002f, 0);
                        if (plug_scale.x != float.MaxValue) { ptcl_data.fv1.x *= plug_scale.x; ptcl_data.fv1.y *= plug_scale.y; ptcl_data.fv1.z *= plug_scale.z; }
                        ptcl_data.pos.x = m_rand.GetFloatSymmetry(1.0f);
                        ptcl_data.pos.y = m_rand.GetFloatSymmetry(0.5f);
                        ptcl_data.pos.z = 0;
                        float ang = m_rand.GetFloatSymmetry(Mathf.PI * 2.0f);
                        rymUtil.QuaternionZXY(out ptcl_data.rot, ang, 0, 0);

                        ptcl_data.speed = ptcl_data.pos;
                        ptcl_data.speed.Normalize();
                        rymUtil.RotateZXY(ref ptcl_data.speed, m_rand.GetFloatSymmetry(Mathf.PI / 6.0f), m_rand.GetFloatSymmetry(Mathf.PI / 6.0f), m_rand.GetFloatSymmetry(Mathf.PI / 6.0f));

                        float scale_x = 0.2f+m_rand.GetFloatSymmetry(0.125f);
                        float scale_y = 0.2f + m_rand.GetFloatSymmetry(0.125f);

                       
                        ptcl_data.scale_x = scale_x;
                        ptcl_data.scale_y = scale_y;

                        ptcl_data.unique = m_rand.GetUIntMax();


					}
					this.m_emit_frame += 2;
				}
			}
		}

		this.UpdatePtcl(elapsed_frame);
	}



	private void UpdatePtcl(float elapsed_frame)
	{
		Vector3 init_pos_v;
		Vector3 scale_v;
		Vector3 pos_v;
		Vector3 side_vec_v;
		Vector3 up_vec_v;
		Quaternion q_v;
		rymMatrix3x3 m_v;
		bool is_vec_used = base.GetTRS(out init_pos_v, out q_v, out scale_v, out m_v, out pos_v, out side_vec_v, out up_vec_v);
		bool need_life_update = elapsed_frame > 0;
		var uv_lt = new Vector2(0.0f, 0.0f);
		var uv_rb = new Vector2(1.0f, 1.0f);
		var uv_lt_v = new Vector2();
		var uv_rb_v = new Vector2();
		Color col_v = new Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);
        var col_update = m_plug.update_color || m_update_color;
		Quaternion ptcl_q;
		Vector3 ptcl_scale = new Vector3(1, 1, 1);

		Vector2[] uvss = this.m_uvs;
		Color[] cols = this.m_colors;

		foreach(Block block in m_blocks)
		{
			if(block == null) { break; }
			if(block.use_count <= 0) { continue; }

			int use_count = block.use_count;
			for(int i = 15; i >= 0; --i)
			{
				Ptcl prtcl = block.ptcls[i];
				if(prtcl.frame == float.MaxValue) { continue; }

				int idx2 = block.idx_top + (i << 2);


				if(need_life_update)
				{
					float elapsed;

					if(prtcl.frame >= 0)
					{
						elapsed = elapsed_frame;
						prtcl.frame += elapsed;
					}
					else
					{
						elapsed = -prtcl.frame;
						prtcl.frame = elapsed;
					}

					if(prtcl.frame > prtcl.life)
					{
						base.ClearVtx(idx2);

						prtcl.frame = float.MaxValue;
						block.use_count--;
						this.m_active_num--;
						if(--use_count == 0) { break; }
						continue;
					}

					elapsed *= 0.04f;
					prtcl.pos.x += prtcl.speed.x * elapsed;
					prtcl.pos.y += prtcl.speed.y * elapsed;
					prtcl.pos.z += prtcl.speed.z * elapsed;
				}

                ptcl_q = prtcl.rot;
                
                float sx, sy; 
                var rate2 = (float)(prtcl.frame / prtcl.life);
                sx = 1+(-0.8f) * rate2 * rate2;
                sy = 1 + (-0.8f) * rate2 * rate2;
                ptcl_scale.x = prtcl.scale_x * sx;
                ptcl_scale.y = prtcl.scale_y * sy;

				if((prtcl.unique & (1 << 16)) == 0)
				{
					uv_lt_v.x = uv_rb.x;
					uv_rb_v.x = uv_lt.x;
				}
				else
				{
					uv_lt_v.x = uv_lt.x;
					uv_rb_v.x = uv_rb.x;
				}
				if((prtcl.unique & (1 << 17)) == 0)
				{
					uv_lt_v.y = uv_rb.y;
					uv_rb_v.y = uv_lt.y;
				}
				else
				{
					uv_lt_v.y = uv_lt.y;
					uv_rb_v.y = uv_rb.y;
				}
				var ms_frame = prtcl.frame * 0.0625f;
				if (ms_frame > 1.0f) ms_frame%=1f;
				uint ms_idx = (uint)(15.999f * ms_frame);
				if((prtcl.unique & (1 << 16)) == 0)
				{
					uv_lt_v.x = uv_lt_v.x - (1 - ms_uvs[ms_idx].x) + 0.25f;
					uv_rb_v.x = uv_lt_v.x - 0.25f;
				}
				else
				{
					uv_lt_v.x  = uv_lt_v.x + (ms_uvs[ms_idx].x);
					uv_rb_v.x = uv_lt_v.x + 0.25f;
				}
				if((prtcl.unique & (1 << 17)) == 0)
				{
					uv_lt_v.y = uv_lt_v.y - (1 - ms_uvs[ms_idx].y) + 0.25f;
					uv_rb_v.y = uv_lt_v.y - 0.25f;
				}
				else
				{
					uv_lt_v.y = uv_lt_v.y + (ms_uvs[ms_idx].y);
					uv_rb_v.y = uv_lt_v.y + 0.25f;
				}


				if(is_vec_used) { pos_v.x = prtcl.pos.x * scale_v.x; pos_v.y = prtcl.pos.y * scale_v.y; pos_v.z = prtcl.pos.z * scale_v.z; }
				else { pos_v = prtcl.pos; }
				m_v.GetRotate(out pos_v, ref pos_v);

				pos_v.x += init_pos_v.x;
				pos_v.y += init_pos_v.y;
				pos_v.z += init_pos_v.z;



				float p4 = prtcl.frame;
				pos_v.x += p4 * prtcl.fv0.x;
				pos_v.y += p4 * prtcl.fv0.y;
				pos_v.z += p4 * prtcl.fv0.z;
				p4 = prtcl.frame * 0.5f * (prtcl.frame + 1.0f);
				pos_v.x += p4 * prtcl.fv1.x;
				pos_v.y += p4 * prtcl.fv1.y;
				pos_v.z += p4 * prtcl.fv1.z;



				this.Rot2VecBB( out side_vec_v, out up_vec_v, ref ptcl_q);
				

				pos_v.x -= init_pos_v.x;
				pos_v.y -= init_pos_v.y;
				pos_v.z -= init_pos_v.z;
				float lx = ptcl_scale.x * scale_v.x;
				float ly = ptcl_scale.y * scale_v.y;

				side_vec_v.x *= lx; side_vec_v.y *= lx; side_vec_v.z *= lx;
				up_vec_v.x *= ly; up_vec_v.y *= ly; up_vec_v.z *= ly;


				this.SetVtxPos(idx2, ref pos_v, ref side_vec_v, ref up_vec_v);

				rymFXParticle2Base.SetVtxUV(uvss, idx2, ref uv_lt_v, ref uv_rb_v);
				if(col_update) rymFXParticle2Base.SetVtxColor(cols, idx2, ref col_v);


				if(--use_count == 0) { break; }

					// added via program
			}
		}



	}

}

};
