/*
 * Drives a burst of small spinning quads. Each frame Update spawns particles at the plug's current
 * world position and rotation, and UpdateRender then ages every live particle and rewrites its
 * four vertices, UVs and color. Particles live in two Blocks of 16 pooled Ptcl slots. A slot whose
 * frame is float.MaxValue is free, and a negative frame marks a newborn with that many frames of
 * lag. Emission runs once per owed frame, and the search cursor m_find_x/m_find_y persists between
 * spawns. Motion, spin, shrink, fade and atlas cell all depend on age divided by life.
 */
using UnityEngine;
using rhyme;


namespace eel{
	internal class EeL_btl_shot_hana_01p0 : rymFXParticle2Base
	{
		/// <summary>
		/// One pooled particle. pos is a local offset applied before the birth rotation, and
		/// init_pos and init_rot freeze the plug's transform at birth. The w fields hold
		/// per-particle curve ends: w0 to w1 for speed, w2 to w7 for start and end spin on x, y and
		/// z, and w8 for the green factor.
		/// </summary>
		class Ptcl
		{
			/// <summary>
			/// float.MaxValue means the slot is free; emission and UpdateRender both test for
			/// exactly this value.
			/// </summary>
			public float frame = System.Single.MaxValue;

			public Vector3 pos;
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			/// <summary>
			/// Random bits: bits 16 and 17 choose UV flips, bit 18 the spin direction, and the
			/// whole value seeds the atlas cell choice.
			/// </summary>
			public uint unique;
			public float w0;
			public float w1;
			public float w2;
			public float w3;
			public float w4;
			public float w5;
			public float w6;
			public float w7;
			public float w8;
		};

		/// <summary>
		/// Sixteen slots sharing one vertex range; use_count is the number of live slots, so
		/// UpdateRender can skip an empty block and stop after its last live one.
		/// </summary>
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				// Each particle takes four vertices at idx_top + slot*4, so a block spans 64
				// vertices; Init passes i*64 so the two blocks never overlap.
				idx_top = idx;
				for (int i = 0; i < 16; i++) ptcls[i] = new Ptcl();
			}
		};

		Block[] m_blocks = new Block[2];


		public EeL_btl_shot_hana_01p0():base(0)
		{
		}

/// <summary>
/// Lower-left corners of the four half-size cells of a 2x2 texture atlas, indexed by the
/// per-particle cell pick in UpdateRender.
/// </summary>
static Vector2[] ms_uvs = {
 new Vector2(0.0f, 0.5f),//0
 new Vector2(0.5f, 0.5f),//1
 new Vector2(0.0f, 0.0f),//2
 new Vector2(0.5f, 0.0f),//3
};
		public override void Init()
		{
			m_max_ptcl_num = 20;
			Vector2[] uvs = {new Vector2(), new Vector2(), new Vector2(), new Vector2()};
			// 32 equals two blocks of 16 slots; blue is pre-scaled by the same 0.7534 factor
			// UpdateRender applies to blue.
			InitMesh(32, m_plug.real_color*new Color(1.0f,1.0f,0.753424644f,1.0f), uvs);
			for( int i = 0; i < 2; i++ )
			{
				m_blocks[i] = new Block(i*64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			// Particles are spawned and vertices rewritten first; the arrays are assigned back to
			// the mesh only afterwards.
			Update(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void Update(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame-m_plug.start;

			bool is_emit = m_plug.IsEnable(cur_frame);

			if( is_emit && CanEmit() )	// 放出する条件.
			{
				// m_emit_frame goes negative by the frames owed, and the loop below emits one
				// particle per owed frame. From 0 with elapsed_frame 3 it runs at -3, -2, -1 and
				// 0, giving lags 3, 2, 1 and 0, and leaves m_emit_frame at 1.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 )	// 指定フレームになったら放出.
				{
					Vector3 pos = m_plug.transform.position;
					Quaternion rot = m_plug.transform.rotation;
					rymMatrix3x3 mtx = new rymMatrix3x3();
					mtx.FromQuaternion( ref rot );

					for( ; m_emit_frame <= 0; m_emit_frame++ )	// 間隔調整.
					{
						float rate = frame / m_plug.frame_num;
						float late_frame = -m_emit_frame;

						float life_max = 40.0f + m_rand.GetFloatSymmetry(20.0f);
						// A particle whose lag already exceeds its randomized life would be dead
						// on arrival, so it is not spawned.
						if( late_frame > life_max ) continue;

						Ptcl ptcl = null;
						int find_x = m_find_x;
						int find_y = m_find_y;
						// Scans at most 32 slots, starting from the saved cursor and wrapping
						// through both blocks; i counts slots examined, so a full pool ends the
						// scan with ptcl null.
						for( int i = 32; i > 0; )
						{
							Block block = m_blocks[find_y];
							for( ; find_x < 16; find_x++, i-- )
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
							}
							find_x = 0;
							if( ++find_y >= 2 ) find_y = 0;
						}	m_find_x = find_x; m_find_y = find_y;

						// With no free slot, the spawn for this owed frame is dropped.
						if( ptcl == null ) continue;


						ptcl.life = life_max;
						// Stored negated so UpdateRender can tell a newborn from an aging particle
						// and advance it by exactly its lag on its first pass.
						ptcl.frame = -late_frame;
						ptcl.init_pos = pos;
						ptcl.init_rot = mtx;


						float sin, cos;

						rymSinCos.Get(m_rand.GetFloat(2.0f*Mathf.PI), out sin, out cos);

						// The square root of a uniform value spreads start points evenly over a
						// disc of radius 0.1 in x and y.
						float tmp = rymUtil.FastSqrt(m_rand.GetFloat());	// 半径
						ptcl.pos.x = 0.1f * tmp * sin;
						ptcl.pos.y = 0.1f * tmp * cos;

						tmp *= Mathf.PI*0.5f;
						float sin_tmp, cos_tmp;
						rymSinCos.Get(tmp, out sin_tmp, out cos_tmp);
						tmp = m_rand.GetFloatSymmetry();
						if( tmp >= 0 ) tmp = 1.0f - tmp*tmp;
						else tmp = -1.0f + tmp*tmp;
						// z gets a random magnitude biased toward plus or minus 1, damped by
						// sqrt(cos(r*pi/2)), so it shrinks to 0 at the disc rim where r is 1.
						ptcl.pos.z = 0.1f * tmp * rymUtil.FastSqrt(cos_tmp);

						float rot_y = m_rand.GetFloatSymmetry(2.0f*Mathf.PI);
						float rot_x = m_rand.GetFloatSymmetry(2.0f*Mathf.PI);
						float rot_z = m_rand.GetFloatSymmetry(2.0f*Mathf.PI);

						rymUtil.QuaternionZXY( out ptcl.rot, rot_z, rot_y, rot_x );

						// Particles move outward along the line from the emission center through
						// their start point.
						ptcl.speed = ptcl.pos;
						ptcl.speed.Normalize();

						float scale_r = m_rand.GetFloatSymmetry( 0.025f );
						float scale_x = 0.1f + scale_r;
						float scale_y = 0.1f + scale_r;
						ptcl.scale_x = scale_x;
						ptcl.scale_y = scale_y;
						ptcl.unique = m_rand.GetUIntMax();

						// Speed curve ends: the step size eases from w0 at birth to w1, which is
						// 0, at the end of life.
						ptcl.w0 = 0.01f + m_rand.GetFloatSymmetry(0.01f);
						ptcl.w1 = 0.0f;


						ptcl.w2 = 0.0f;
						// End spin angles for each axis; the start angles w2, w4 and w6 are 0, so
						// spin grows linearly with age.
						ptcl.w3 = Mathf.PI*1.666666f + m_rand.GetFloatSymmetry(Mathf.PI*0.277777f);


						ptcl.w4 = 0.0f;
						ptcl.w5 = Mathf.PI*0.555555f + m_rand.GetFloatSymmetry(Mathf.PI*0.277777f);


						ptcl.w6 = 0.0f;
						ptcl.w7 = Mathf.PI*0.555555f + m_rand.GetFloatSymmetry(Mathf.PI*0.277777f);
						// Green multiplier, built from the same 0.7534 factor used for blue.
						ptcl.w8 = 0.753424644f*(1.0f-m_rand.GetFloat(0.5f));

					}
				}
			}

			// Runs on every call, whether or not anything was emitted, so existing particles keep
			// aging and rendering.
			UpdateRender(elapsed_frame);
		}

		void UpdateRender(float elapsed_frame)
		{
			Vector3 plug_pos, plug_scl, rot2vec_x, rot2vec_z, rot2vec_y;
			Quaternion plug_rot;
			rymMatrix3x3 plug_mtx;
			// GetTRS supplies the plug's current position and scale; plug_trs decides whether
			// particle offsets are scaled.
			bool plug_trs = GetTRS( out plug_pos, out plug_rot, out plug_scl, out plug_mtx, out rot2vec_x, out rot2vec_z, out rot2vec_y );

			// With zero elapsed time, particles are neither aged, moved nor retired; only their
			// vertices are rebuilt.
			bool update_vel = elapsed_frame > 0;


			Vector2 uv0 = new Vector2(0,0);
			Vector2 uv1 = new Vector2(1,1);
			Vector2 uv0_tmp = new Vector2();
			Vector2 uv1_tmp = new Vector2();

			Color real_color = m_plug.real_color;
			Color color_tmp = new Color();
			m_update_color = true;
			color_tmp.r = real_color.r;
			color_tmp.b = real_color.b * 0.753424644f;

			Quaternion rot_tmp = new Quaternion();


			Vector3 scl_tmp = new Vector3(1,1,1);

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			{
				foreach( Block block in m_blocks )
				{
					if( block == null ) break;

					if( block.use_count <= 0 ) continue;
					// Local countdown of live slots still to visit, so the loop breaks once the
					// last one is handled instead of scanning all 16.
					int use_count = block.use_count;
					for( int i = block.ptcls.Length-1; i >= 0; i-- )
					{
						Ptcl ptcl = block.ptcls[i];

						if( ptcl.frame == float.MaxValue ) continue;

						// First of this particle's four vertices.
						int index = block.idx_top + (i<<2);

						float full_t;
						if( update_vel )
						{
							// 死亡判定.
							float step;
							// A newborn with lag L has frame -L, so its first step is L and frame
							// becomes L. A particle spawned with no lag has frame -0, which
							// compares >= 0 and takes the normal elapsed_frame step.
							if( ptcl.frame >= 0 ) { step = elapsed_frame; ptcl.frame += step; }
							else { step = -ptcl.frame; ptcl.frame = step; }
							// A dead particle clears its quad and returns its slot to the pool,
							// updating both the block count and the global count.
							if( ptcl.frame > ptcl.life )
							{
								ClearVtx(index);
								ptcl.frame = float.MaxValue;

								block.use_count--;
								m_active_num--;
								if( --use_count == 0 ) break;
								continue;
							}

							// 移動量計算.
							float t0 = ptcl.frame / ptcl.life;
							full_t = t0;
							float t2 = t0*t0;
							// Speed falls as 1 - t² from w0 toward w1; at t 0.5 it is 0.75*w0. It
							// is multiplied by this pass's step so movement follows frame time.
							float dpos = ptcl.w0 + (ptcl.w1-ptcl.w0) * t2;
							dpos *= step;
							ptcl.pos.x += ptcl.speed.x * dpos;
							ptcl.pos.y += ptcl.speed.y * dpos;
							ptcl.pos.z += ptcl.speed.z * dpos;
						}
						else
						{
							// full_t ..
							float t0 = ptcl.frame / ptcl.life;
							full_t = t0;
						}

						float rot_x, rot_y, rot_z;
						float t0_rot = full_t;
						rot_x = ptcl.w2 + (ptcl.w3-ptcl.w2) * t0_rot;
						rot_y = ptcl.w4 + (ptcl.w5-ptcl.w4) * t0_rot;
						rot_z = ptcl.w6 + (ptcl.w7-ptcl.w6) * t0_rot;

						// Bit 18 of unique mirrors the spin direction; the age-driven spin is then
						// combined with the random birth orientation.
						if( (ptcl.unique&0x00040000) == 0 )
							rymUtil.QuaternionZXY( out rot_tmp, +rot_z, +rot_x, +rot_y );
						else
							rymUtil.QuaternionZXY( out rot_tmp, -rot_z, -rot_x, -rot_y );

						rymUtil.QuaternionMul( ref rot_tmp, ref ptcl.rot );

						float scl_x, scl_y;
						float t0_scl = full_t;
						// Ease-out shrink: scale goes from 1 to 0.8 over the first 30% of life and
						// then holds. At t 0.15, u is 0.5, the eased value 0.75 and the scale
						// 0.85.
						if( t0_scl < 0.3f )
						{
							t0_scl *= 1.0f/0.3f;
							t0_scl = -t0_scl*(t0_scl-2.0f);
							scl_x = 1.0f + (-0.2f)*t0_scl;
							scl_y = 1.0f + (-0.2f)*t0_scl;
						}
						else
						{
							t0_scl = (t0_scl-0.3f) * (1.0f/0.7f);
							scl_x = 0.8f;
							scl_y = 0.8f;
						}

						scl_tmp.x = ptcl.scale_x * scl_x;
						scl_tmp.y = ptcl.scale_y * scl_y;

						// col overwrite.
						float t0_col_g = ptcl.w8;
						color_tmp.g = real_color.g * t0_col_g;
						float t0_col_a;
						float t0_col_a0 = full_t;
						// Alpha stays full until 90% of life and then drops linearly; at t 0.95 it
						// is 0.5, and it reaches 0 at death.
						if( t0_col_a0 < 0.9f )
						{
							t0_col_a0 *= 1.0f/0.9f;
							t0_col_a = 1.0f;
						}
						else
						{
							t0_col_a0 = (t0_col_a0-0.9f) * (1.0f/0.1f);
							t0_col_a = 1.0f-t0_col_a0;
						}

						color_tmp.a = real_color.a * t0_col_a;

						// Bits 16 and 17 flip the quad horizontally or vertically by swapping the
						// UV ends.
						if( (ptcl.unique & 0x00010000) == 0 ) {
							uv0_tmp.x = uv1.x;
							uv1_tmp.x = uv0.x; }else{
							uv0_tmp.x = uv0.x;
							uv1_tmp.x = uv1.x; }

						if( (ptcl.unique & 0x00020000) == 0 ) {
							uv0_tmp.y = uv1.y;
							uv1_tmp.y = uv0.y; }else{
							uv0_tmp.y = uv0.y;
							uv1_tmp.y = uv1.y; }


						// Linear congruential hash of unique plus the age quarter (0 to 3 as t
						// runs from 0 to 1), so a particle changes atlas cell at most at three
						// points in its life and repeats the same choice for the same age.
						uint rand1 = 1103515245u*((uint)(3.999999f*full_t)+ptcl.unique) + 12345u;
						rand1 = rand1>>16; rand1 = rand1%4;

						// Narrows the UVs to one half-size atlas cell while keeping the flip: with
						// ms_uvs x at 0.5, unflipped gives 0.5 to 1 and flipped gives 1 to 0.5.
						if((ptcl.unique&0x00010000) == 0) { uv0_tmp.x = uv0_tmp.x - (1.0f-ms_uvs[rand1].x) + 0.5f; uv1_tmp.x = uv0_tmp.x - 0.5f; }
						else { uv0_tmp.x = uv0_tmp.x + ms_uvs[rand1].x; uv1_tmp.x = uv0_tmp.x + 0.5f; }
						if((ptcl.unique&0x00020000) == 0) { uv0_tmp.y = uv0_tmp.y - (1.0f-ms_uvs[rand1].y) + 0.5f; uv1_tmp.y = uv0_tmp.y - 0.5f; }
						else { uv0_tmp.y = uv0_tmp.y + ms_uvs[rand1].y; uv1_tmp.y = uv0_tmp.y + 0.5f; }


						Vector3 pos = ptcl.pos;
						if( plug_trs )
						{
							pos.x *= plug_scl.x;
							pos.y *= plug_scl.y;
							pos.z *= plug_scl.z;
						}
						{
							// The offset is turned by the plug's orientation at birth and placed
							// at the birth position, so particles do not follow later plug
							// movement.
							ptcl.init_rot.GetRotate( out pos, ref pos );

							pos.x += ptcl.init_pos.x;
							pos.y += ptcl.init_pos.y;
							pos.z += ptcl.init_pos.z;

							float t1 = ptcl.frame;
							// Gravity term frame*(frame+1)/2 times -0.0004: at frame 40 that is
							// 820*0.0004, a 0.328 drop, against a 0.2 rise from the 0.005 per
							// frame lift below.
							float t0 = ((t1*0.5f)*(t1+1.0f));
							pos.y += t0*(-0.0004f);

							float t2_0 = ptcl.frame;
							// Side sway of amplitude 0.1 on x and z with a 90-frame period.
							float t2_1 = rymSinCos.Sin(t2_0*(Mathf.PI/45.0f));
							pos.x += t2_1 * (0.1f);
							pos.z += t2_1 * (0.1f);
							pos.y += t2_0 * 0.005f;

							// Quad axes come from the particle's current rotation, replacing the
							// values GetTRS wrote.
							Rot2Vec( out rot2vec_x, out rot2vec_z, ref rot_tmp );

							// Vertices are expressed relative to the plug's current position.
							pos.x -= plug_pos.x;
							pos.y -= plug_pos.y;
							pos.z -= plug_pos.z;
							{
								// Shifts the quad by 0.4 of its scaled height along its own z
								// axis, so it turns about a point away from its center.
								float ofs = 0.4f*scl_tmp.y*plug_scl.y;
								pos.x += rot2vec_z.x*ofs;
								pos.y += rot2vec_z.y*ofs;
								pos.z += rot2vec_z.z*ofs;
							}
							rot2vec_x.x *= scl_tmp.x*plug_scl.x;
							rot2vec_x.y *= scl_tmp.x*plug_scl.x;
							rot2vec_x.z *= scl_tmp.x*plug_scl.x;
							rot2vec_z.x *= scl_tmp.y*plug_scl.y;
							rot2vec_z.y *= scl_tmp.y*plug_scl.y;
							rot2vec_z.z *= scl_tmp.y*plug_scl.y;

							SetVtxPos( index, ref pos, ref rot2vec_x, ref rot2vec_z );
						}

						SetVtxUV( uvs, index, ref uv0_tmp, ref uv1_tmp );
						SetVtxColor( colors, index, ref color_tmp );

						if( --use_count == 0 ) break;
					}
				}
			}
		}
	};
}
