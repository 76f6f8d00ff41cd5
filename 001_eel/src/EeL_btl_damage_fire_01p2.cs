/*
 * Three particle emitters share one scheme: a pool of 16 slots in a single block, where a frame of
 * float.MaxValue marks a free slot. Update calls Emit, which counts elapsed frames down against
 * EMIT_INTERVAL and claims free slots using the base cursor m_find_x/m_find_y. Emit then calls
 * Move, which ages each live particle, frees those past PTCL_FRAME_MAX and writes a four-vertex
 * quad with position, UV and color. Update then assigns the vertex and UV arrays to the mesh. The
 * first emitter stretches quads along each particle's motion, the second spins them, and the third
 * uses camera axes with a size fixed at emission.
 */
using UnityEngine;
using rhyme;
namespace eel
{
	class EeL_btl_damage_fire_01p2 : rymFXParticle2Base
	{
		/// <summary>
		/// Number of 16-slot blocks; the mesh is sized to BLOCKS*16 quads.
		/// </summary>
		const int BLOCKS = 1;
		/// <summary>
		/// Frames between emissions; with 1, a step of 3 elapsed frames emits three particles.
		/// </summary>
		const float EMIT_INTERVAL = 1;
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// float.MaxValue means the slot is free. A negative value means the particle was
			/// emitted during the current step and waits for its first Move. Otherwise it is the
			/// particle's age in frames.
			/// </summary>
			public float frame = System.Single.MaxValue;
			public Vector3 speed;
			public float scale_x;
			public float scale_y;
			/// <summary>
			/// Random bits; bit 0x10000 picks the U direction of the quad.
			/// </summary>
			public uint unique;
			/// <summary>
			/// prev_pos.x and move_dir.x equal to float.MaxValue mean "not yet recorded" and are
			/// tested in Move.
			/// </summary>
			public Vector3 prev_pos;
			public Vector3 move_dir;
		};
		class Block
		{
			public Ptcl[] ptcls = new Ptcl[16];
			public int use_count;
			public int idx_top;
			/// <summary>
			/// Each particle owns four consecutive vertices, so slot i draws at idx_top + i*4.
			/// </summary>
			public Block(int idx) { idx_top = idx; for(int i=0;i<16;i++)ptcls[i]=new Ptcl(); }
		};
		Block[] m_blocks = new Block[BLOCKS];

		public EeL_btl_damage_fire_01p2() :base(2){}
		public override void Init()
		{
			m_max_ptcl_num = 10;
			Vector2[] coords = { new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f) };
			// One quad per slot, tinted by the plug color.
			InitMesh(BLOCKS * 16, new Color(1, 1, 1, 1) * m_plug.real_color, coords);
			// Block i starts at vertex i*64, i.e. 16 slots of 4 vertices.
			for(int i=0;i<BLOCKS;i++)m_blocks[i] = new Block(i*16*4);
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			// Emit ends by calling Move, so m_verts and m_uvs are already filled when assigned
			// below.
			Emit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_cur_frame = cur_frame - m_plug.start;
			bool alive = m_plug.IsEnable(cur_frame);
			if(alive && base.CanEmit())
			{
				// m_emit_frame counts down. Example: at 0.5 with elapsed 2 it becomes -1.5, so the
				// loop emits at -1.5 and -0.5, then stops at 0.5.
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0)
				{
					Vector3 start_pos = m_plug.transform.position;
					for(; m_emit_frame <= 0; m_emit_frame += EMIT_INTERVAL)
					{
						float local_cur_frame_emit = local_cur_frame;
						float time = local_cur_frame_emit / m_plug.frame_num;
						// This is how many frames ago the emission fell within this step. It is
						// stored negated so the first Move ages the particle by that amount.
						// Emissions older than PTCL_FRAME_MAX are not created, because they would
						// already have expired.
						float local_cur_frame_ptcl = -m_emit_frame;
						if(local_cur_frame_ptcl<=PTCL_FRAME_MAX)
						{
							Ptcl ptcl = null;
							// Scans at most BLOCKS*16 slots from the cursor, wrapping across
							// blocks.
							int x=m_find_x, y=m_find_y;
							for(int t=BLOCKS*16;t>0;)
							{
								Block block = m_blocks[y];
								for(; x<16; x++, t--)
								{
									if (block.ptcls [x].frame == System.Single.MaxValue) {	// == Invalid
										ptcl = block.ptcls [x];
										block.use_count++;
										m_active_num++;
										m_find_x = x+1; m_find_y = y;
										t = 0; break;
									}
								}
								x=0; if(++y >= BLOCKS) y=0;
							}
							m_find_x = x; m_find_y = y;
							// When every slot is in use the emission is dropped, but the countdown
							// still advances.
							if (ptcl == null) continue;
							ptcl.frame = -local_cur_frame_ptcl;
							ptcl.init_pos = start_pos;
							// Position is kept relative to the effector and starts at its origin.
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
							ptcl.speed.x = (m_rand.GetFloatSymmetry());
							ptcl.speed.y = (m_rand.GetFloatSymmetry());
							ptcl.speed.z = (m_rand.GetFloatSymmetry());
							// Only the direction is random, because Unity's Normalize gives unit
							// length, or zero if the vector is too small.
							ptcl.speed.Normalize();
							// Width base near 0.2 and height base near 0.75, each offset by
							// GetFloatSymmetry.
							float scale_base = 0.2f + m_rand.GetFloatSymmetry(0.1f);
							float scale_rate = 0.75f + m_rand.GetFloatSymmetry(0.4f);
							ptcl.scale_x = (scale_base);
							ptcl.scale_y = (scale_rate);
							ptcl.unique = m_rand.GetUIntMax();
							// Forces Move to record a reference position before it can derive a
							// direction.
							ptcl.prev_pos.x = System.Single.MaxValue;
							ptcl.move_dir.x = System.Single.MaxValue;
						}
					}
				}
			}
			Move(elapsed_frame);
		}
		const float PTCL_FRAME_MAX = 10;
		void Move(float elapsed_frame)
		{
			Vector3 effector_scale, effector_pos, pos, ey, ez;
			Quaternion effector_rot;
			rymMatrix3x3 effector_rot_mtx;
			// local decides below whether particle positions are multiplied by the effector scale;
			// the pos, ey and ez outputs are overwritten per particle.
			bool local = base.GetTRS(out effector_pos, out effector_rot , out effector_scale
					, out effector_rot_mtx, out pos, out ey, out ez);
			// With zero elapsed frames particles are redrawn without ageing or moving.
			bool need_move = (elapsed_frame > 0);

			// Vertex&関係の値設定
			Vector2 uv2 = new Vector2(0		 , 0);
			Vector2 uv1 = new Vector2(1		 , 1);
			Vector2 uv_begin, uv_end;
			uv_begin = new Vector2();
			uv_end = new Vector2();
			Color color = m_plug.real_color;
			Color target_col;target_col = new Color();
			m_update_color = true;	// need color update
			target_col.a = color.a;

			Vector3 size = Vector3.one;
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			foreach (var block in m_blocks) {
				if (block == null) break;
				if (block.use_count <= 0) continue;
				// Counts down live particles, so the slot loop stops once all of them have been
				// visited.
				int proceed_num = block.use_count;
				for(int i=15;i>=0;i--)
				{
					Ptcl ptcl = block.ptcls[i];
					if (ptcl.frame == System.Single.MaxValue) continue;

					int vtx_idx = block.idx_top + (i << 2);
					float _delta_frame_f; float _delta_rate;
					if (need_move) {
						float delta_frame;
						// A fresh particle's negative frame becomes its catch-up age. Example:
						// -1.5 gives delta 1.5 and frame 1.5.
						if(ptcl.frame >= 0) { delta_frame = elapsed_frame; ptcl.frame += delta_frame; }
						else { delta_frame = -ptcl.frame; ptcl.frame = delta_frame; }
						// Past the lifetime the quad is cleared and the slot returns to the free
						// pool.
						if (ptcl.frame > PTCL_FRAME_MAX) {
							base.ClearVtx(vtx_idx); ptcl.frame = System.Single.MaxValue;
							block.use_count--; m_active_num--;
							if (--proceed_num == 0) break;
							continue;
						}
						_delta_frame_f = ptcl.frame;
						// Age normalized to 0..1 over the 10-frame life. ratio moves a unit speed
						// 0.01 per frame.
						_delta_rate = _delta_frame_f * (1/PTCL_FRAME_MAX);
						float ratio = delta_frame * 0.01f;
						ptcl.pos.x += ptcl.speed.x * ratio;
						ptcl.pos.y += ptcl.speed.y * ratio;
						ptcl.pos.z += ptcl.speed.z * ratio;
					} else {
						_delta_frame_f = ptcl.frame;
						_delta_rate = _delta_frame_f * (1/PTCL_FRAME_MAX);
					}

					float _delta_rate_2 = _delta_rate;
					// Scale
					_delta_rate_2 *= _delta_rate_2;
					// Width grows from 0.2 to 1 times scale_x and height from 1 to 2 times
					// scale_y, both along the squared rate. Example: rate 0.5 gives 0.25, so
					// factors of 0.4 and 1.25.
					size.x = ptcl.scale_x * (0.2f + (1-0.2f) * _delta_rate_2);
					size.y = ptcl.scale_y * (1 + _delta_rate_2);
					// Color
					float _r,_g,_b;
					float _delta_rate_4 = _delta_rate;
					// Three linear color segments split at 0.25 and 0.75, each remapped to 0..1
					// and matching at the joins. Red stays 1 until the last quarter. At rate 1
					// every channel reaches 0.
					if (_delta_rate_4 < 0.25f) {
						_delta_rate_4 *= 4;
						_r = 1;
						_g = 1 + -0.121331f * _delta_rate_4;
						_b = 0.753425f * _delta_rate_4;
					}
					else if (_delta_rate_4 < 0.750f) {
						_delta_rate_4 = (_delta_rate_4 - 0.25f) * 2;
						_r = 1;
						_g = 0.878669f + -0.626223f * _delta_rate_4;
						_b = 0.753425f + -0.753425f * _delta_rate_4;
					}
					else {
						_delta_rate_4 = (_delta_rate_4 - 0.75f) * 4;
						_r = 1 + -1f * _delta_rate_4;
						_g = 0.252446f + -0.252446f * _delta_rate_4;
						_b = 0;
					}
					// RGB is scaled by the plug color; alpha stays the plug alpha.
					target_col.r = color.r * _r;
					target_col.g = color.g * _g;
					target_col.b = color.b * _b;

					// UV
					if ((ptcl.unique&0x00010000u) == 0) { uv_begin.x = uv1.x; uv_end.x = uv2.x; }
					else { uv_begin.x = uv2.x; uv_end.x = uv1.x; }
					uv_begin.y = uv2.y; uv_end.y = uv1.y;

					// ローカルならワールド変換
					if (local) {
						// Scaled only when GetTRS reports local. It is then rotated by the
						// effector matrix and offset by the effector position.
						pos.x = ptcl.pos.x * effector_scale.x;
						pos.y = ptcl.pos.y * effector_scale.y;
						pos.z = ptcl.pos.z * effector_scale.z;
					} else {
						pos = ptcl.pos;
					}
					// ローカル回転込みのポジション作る
					effector_rot_mtx.GetRotate(out pos, ref pos);
					// ワールド変換
					pos.x += effector_pos.x;
					pos.y += effector_pos.y;
					pos.z += effector_pos.z;

					// 追加処理
					if (System.Single.MaxValue == ptcl.prev_pos.x){	// first calc
						ptcl.prev_pos = (pos - effector_pos);
						if (--proceed_num == 0) break;
					}
					else {
						// 移動量から正面方向計算
						ez.x = pos.x - effector_pos.x - ptcl.prev_pos.x;	// (ez)移動量(軸)
						ez.y = pos.y - effector_pos.y - ptcl.prev_pos.y;	// (ez)移動量(軸)
						ez.z = pos.z - effector_pos.z - ptcl.prev_pos.z;	// (ez)移動量(軸)
						float scallar = ez.x*ez.x + ez.y*ez.y + ez.z*ez.z;
						// Below a squared length of 0.0001 the last stored direction is reused. If
						// there is none yet, drawing is skipped this frame.
						if (scallar > 0.0001f) {
							scallar = 1/Mathf.Sqrt(scallar);
							ez.x *= scallar;
							ez.y *= scallar;
							ez.z *= scallar;
							ptcl.move_dir = ez;
							ptcl.prev_pos = (pos - effector_pos);
						}
						else if(ptcl.move_dir.x != System.Single.MaxValue) ez = ptcl.move_dir;
						else{if (--proceed_num == 0) break;continue;}

						// Zero motion falls back to the camera's right axis as the width axis.
						if (ez.x == 0 && ez.y == 0 && ez.z == 0) {
							ey = rymFXObject._cam_right;
						} else {
							// カメラ位置を得る
							float tox = rymFXObject._cam_pos.x - pos.x;
							float toy = rymFXObject._cam_pos.y - pos.y;
							float toz = rymFXObject._cam_pos.z - pos.z;
							// ey = ez × (camera − pos): perpendicular to both the motion and the
							// view, so the stretched quad turns toward the camera.
							ey.x = ez.y * toz - toy * ez.z;
							ey.y = ez.z * tox - toz * ez.x;
							ey.z = ez.x * toy - tox * ez.y;
							ey.Normalize();
						}

						float _tmpx = size.x * effector_scale.x;
						float _tmpy = size.y * effector_scale.y;
						// The length along the motion uses the height, so scale_y drives the
						// streak length.
						float _tmpz = _tmpy;
						// Vertices are written relative to the effector position.
						pos.x -= effector_pos.x;	// clear add offset for rot calc
						pos.y -= effector_pos.y;	// clear add offset for rot calc
						pos.z -= effector_pos.z;	// clear add offset for rot calc
						// Shifts the anchor forward along the motion by the scaled length.
						pos.x += ez.x * _tmpz;
						pos.y += ez.y * _tmpz;
						pos.z += ez.z * _tmpz;
						// BBなのでローカルな回転不要？
						ey.x *= _tmpx; ey.y *= _tmpx; ey.z *= _tmpx;
						ez.x *= _tmpz; ez.y *= _tmpz; ez.z *= _tmpz;
						SetVtxPos(vtx_idx, ref pos, ref ey, ref ez);
						SetVtxUV(uvs, vtx_idx, ref uv_begin, ref uv_end);
						SetVtxColor(colors, vtx_idx, ref target_col);
						if (--proceed_num == 0) break;
					}
				}
			}
		}
	};

	/// <summary>
	/// Same pool and countdown as above, emitting every 4 frames with a 12-frame life; each
	/// particle carries a rotation and a spin.
	/// </summary>
	class EeL_btl_damage_fire_01p3 : rymFXParticle2Base
	{
		const int BLOCKS = 1;
		const float EMIT_INTERVAL = 4;
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public Quaternion rot;
			public float frame = System.Single.MaxValue;
			public float scale_x;
			public float scale_y;
			public uint unique;
			/// <summary>
			/// w0 and w1 are the start and end of an extra angle, interpolated across the lifetime.
			/// </summary>
			public float w0;
			public float w1;
		};
		class Block
		{
			public Ptcl[] ptcls = new Ptcl[16];
			public int use_count;
			public int idx_top;
			public Block(int idx) { idx_top = idx; for(int i=0;i<16;i++)ptcls[i]=new Ptcl(); }
		};
		Block[] m_blocks = new Block[BLOCKS];

		public EeL_btl_damage_fire_01p3():base(3){}
		public override void Init()
		{
			m_max_ptcl_num = 3;
			Vector2[] coords = { new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f) };
			InitMesh(BLOCKS * 16, new Color(1, 1, 1, 1) * m_plug.real_color, coords);
			for(int i=0;i<BLOCKS;i++)m_blocks[i] = new Block(i*16*4);
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			Emit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_cur_frame = cur_frame - m_plug.start;
			bool alive = m_plug.IsEnable(cur_frame);
			if(alive && base.CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0)
				{
					Vector3 start_pos = m_plug.transform.position;
					for(; m_emit_frame <= 0; m_emit_frame += EMIT_INTERVAL)
					{
						float local_cur_frame_emit = local_cur_frame;
						float time = local_cur_frame_emit / m_plug.frame_num;
						// Same catch-up age as above: negated into frame, and skipped beyond the
						// lifetime.
						float local_cur_frame_ptcl = -m_emit_frame;
						if(local_cur_frame_ptcl<=PTCL_FRAME_MAX) {
							Ptcl ptcl = null;
							int x=m_find_x, y=m_find_y;
							for(int t=BLOCKS*16;t>0;) {
								Block block = m_blocks[y];
								for(; x<16; x++, t--) {
									if (block.ptcls [x].frame == System.Single.MaxValue) {	// == Invalid
										ptcl = block.ptcls [x];
										block.use_count++;
										m_active_num++;
										m_find_x = x+1; m_find_y = y;
										t = 0; break;
									}
								}
								x=0; if(++y >= BLOCKS) y=0;
							}
							m_find_x = x; m_find_y = y;
							if (ptcl == null) continue;
							ptcl.frame = -local_cur_frame_ptcl;
							ptcl.init_pos = start_pos;
							ptcl.pos = Vector3.zero;
							// Random angle within ±2π, passed as the first angle to QuaternionZXY.
							float wrk0_f = m_rand.GetFloatSymmetry(6.283185f);
							rymUtil.QuaternionZXY(out ptcl.rot, wrk0_f, 0f, 0f);
							float scale_x = 1.0f + m_rand.GetFloatSymmetry(0.2f);
							float scale_y = 1.0f + m_rand.GetFloatSymmetry(0.2f);
							ptcl.scale_x = (scale_x);
							ptcl.scale_y = (scale_y);
							ptcl.unique = m_rand.GetUIntMax();
							ptcl.w0 = 0f;
							// End of the spin within ±π; the start w0 is 0.
							ptcl.w1 = m_rand.GetFloatSymmetry(3.141593f);
						}
					}
				}
			}
			Move(elapsed_frame);
		}
		const float PTCL_FRAME_MAX = 12;
		void Move(float elapsed_frame)
		{
			Vector3 effector_scale, effector_pos, pos, ey, ez;
			Quaternion effector_rot;
			rymMatrix3x3 effector_rot_mtx;
			bool local = base.GetTRS(out effector_pos, out effector_rot , out effector_scale
					, out effector_rot_mtx, out pos, out ey, out ez);
			bool need_move = (elapsed_frame > 0);

			// Vertex&関係の値設定
			Vector2 uv2 = new Vector2(0		 , 0);
			Vector2 uv1 = new Vector2(1		 , 1);
			Vector2 uv_begin, uv_end;
			uv_begin = new Vector2();
			uv_end = new Vector2();
			Color color = m_plug.real_color;
			Color target_col;target_col = new Color();
			m_update_color = true;	// need color update
			target_col.a = color.a;
			Quaternion rot;rot = new Quaternion();

			Vector3 size = Vector3.one;
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			foreach (var block in m_blocks) {
				if (block == null) break;
				if (block.use_count <= 0) continue;
				int proceed_num = block.use_count;
				for(int i=15;i>=0;i--)
				{
					Ptcl etq_work02 = block.ptcls[i];
					if (etq_work02.frame == System.Single.MaxValue) continue;

					int vtx_idx = block.idx_top + (i << 2);
					float _delta_frame_f; float _delta_rate;
					if (need_move) {
						float delta_frame;
						// Same ageing as above; these particles never change pos.
						if(etq_work02.frame >= 0) { delta_frame = elapsed_frame; etq_work02.frame += delta_frame; }
						else { delta_frame = -etq_work02.frame; etq_work02.frame = delta_frame; }
						if (etq_work02.frame > PTCL_FRAME_MAX) {
							base.ClearVtx(vtx_idx); etq_work02.frame = System.Single.MaxValue;
							block.use_count--; m_active_num--;
							if (--proceed_num == 0) break;
							continue;
						}
						_delta_frame_f = etq_work02.frame;
						_delta_rate = _delta_frame_f * (1/PTCL_FRAME_MAX);
					} else {
						_delta_frame_f = etq_work02.frame;
						_delta_rate = _delta_frame_f * (1/PTCL_FRAME_MAX);
					}

					// Rot
					float _tmpx = etq_work02.w0 + (etq_work02.w1 - etq_work02.w0) * _delta_rate;
					rymUtil.QuaternionZXY(out rot, _tmpx, 0f, 0f);
					rymUtil.QuaternionMul(ref rot, ref etq_work02.rot);
					// Scale
					float _delta_rate_2 = _delta_rate;
					// Size rises from 0.8 to 1 by mid-life, then falls back to 0.8. Example: rate
					// 0.25 gives 0.9.
					if (_delta_rate_2 < 0.5f) {
						_delta_rate_2 *= 2;
						size.x = 0.8f + 0.2f * _delta_rate_2;
						size.y = 0.8f + 0.2f * _delta_rate_2;
					}
					else {
						_delta_rate_2 = (_delta_rate_2 - 0.5f) * 2;
						size.x = 1 + -0.2f * _delta_rate_2;
						size.y = 1 + -0.2f * _delta_rate_2;
					}
					size.x = etq_work02.scale_x * size.x;
					size.y = etq_work02.scale_y * size.y;
					// Color
					float _r,_g,_b;
					float _delta_rate_4 = _delta_rate;
					// All channels rise from 0 to 1 over the first 20%. They then fall at
					// different rates, to 0.502935, 0.127202 and 0 at rate 0.5, and reach 0 at the
					// end.
					if (_delta_rate_4 < 0.2f) {
						_delta_rate_4 *= 5;
						_r = _delta_rate_4;
						_g = _delta_rate_4;
						_b = _delta_rate_4;
					}
					else if (_delta_rate_4 < 0.5f) {
						_delta_rate_4 = (_delta_rate_4 - 0.2f) * (10/3f);
						_r = 1 + -0.497065f * _delta_rate_4;
						_g = 1 + -0.872798f * _delta_rate_4;
						_b = 1 - _delta_rate_4;
					}
					else {
						_delta_rate_4 = (_delta_rate_4 - 0.5f) * 2;
						_r = 0.502935f + -0.502935f * _delta_rate_4;
						_g = 0.127202f + -0.127202f * _delta_rate_4;
						_b = 0;
					}
					target_col.r = color.r * _r;
					target_col.g = color.g * _g;
					target_col.b = color.b * _b;

					// UV
					if ((etq_work02.unique&0x00010000u) == 0) { uv_begin.x = uv1.x; uv_end.x = uv2.x; }
					else { uv_begin.x = uv2.x; uv_end.x = uv1.x; }
					// Bit 0x20000 mirrors V, so the two bits pick one of four UV orientations.
					if ((etq_work02.unique&0x00020000u) == 0) { uv_begin.y = uv1.y; uv_end.y = uv2.y; }
					else { uv_begin.y = uv2.y; uv_end.y = uv1.y; }

					// ローカルならワールド変換
					if (local) {
						pos.x = etq_work02.pos.x * effector_scale.x;
						pos.y = etq_work02.pos.y * effector_scale.y;
						pos.z = etq_work02.pos.z * effector_scale.z;
					} else {
						pos = etq_work02.pos;
					}
					// ローカル回転込みのポジション作る
					effector_rot_mtx.GetRotate(out pos, ref pos);
					// ワールド変換
					pos.x += effector_pos.x;
					pos.y += effector_pos.y;
					pos.z += effector_pos.z;

					// The quad axes come from the particle's combined rotation instead of its
					// motion.
					base.Rot2VecBB(out ey, out ez, ref rot);
					// As in the other emitters, vertices are written relative to the effector
					// position.
					pos.x -= effector_pos.x;	// clear add offset for rot calc
					pos.y -= effector_pos.y;	// clear add offset for rot calc
					pos.z -= effector_pos.z;	// clear add offset for rot calc

					// Width from size.x and height from size.y, each times the matching effector
					// scale.
					_tmpx = size.x * effector_scale.x;
					float _tmpy = size.y * effector_scale.y;
					ey.x *= _tmpx; ey.y *= _tmpx; ey.z *= _tmpx;
					ez.x *= _tmpy; ez.y *= _tmpy; ez.z *= _tmpy;
					SetVtxPos(vtx_idx, ref pos, ref ey, ref ez);
					SetVtxUV(uvs, vtx_idx, ref uv_begin, ref uv_end);
					SetVtxColor(colors, vtx_idx, ref target_col);
					if (--proceed_num == 0) break;
				}
			}
		}
	};
	
	/// <summary>
	/// Same pool scheme with a 4-frame interval and an 8-frame life. These quads use camera axes;
	/// their scale is fixed at emission and their rotation is captured from the emitter.
	/// </summary>
	class EeL_btl_damage_fire_01p4 : rymFXParticle2Base
	{
		const int BLOCKS = 1;
		const float EMIT_INTERVAL = 4;
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// The emitter rotation at emission is used in Move instead of the current effector
			/// rotation.
			/// </summary>
			public rymMatrix3x3 init_rot;
			public float frame = System.Single.MaxValue;
			public float scale_x;
			public float scale_y;
			public uint unique;
		};
		class Block
		{
			public Ptcl[] ptcls = new Ptcl[16];
			public int use_count;
			public int idx_top;
			public Block(int idx) { idx_top = idx; for(int i=0;i<16;i++)ptcls[i]=new Ptcl(); }
		};
		Block[] m_blocks = new Block[BLOCKS];

		public EeL_btl_damage_fire_01p4():base(4){}
		public override void Init()
		{
			m_max_ptcl_num = 2;
			Vector2[] coords = { new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f) };
			InitMesh(BLOCKS * 16, new Color(1, 1, 1, 1) * m_plug.real_color, coords);
			for(int i=0;i<BLOCKS;i++)m_blocks[i] = new Block(i*16*4);
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			Emit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_cur_frame = cur_frame - m_plug.start;
			bool alive = m_plug.IsEnable(cur_frame);
			if(alive && base.CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0)
				{
					Vector3 start_pos = m_plug.transform.position;
					// The matrix is built once per Emit call and shared by every particle emitted
					// in that call.
					Quaternion start_rot = m_plug.transform.rotation;
					rymMatrix3x3 start_rot_mtx = new rymMatrix3x3();
					start_rot_mtx.FromQuaternion(ref start_rot);
					for(; m_emit_frame <= 0; m_emit_frame += EMIT_INTERVAL)
					{
						float local_cur_frame_emit = local_cur_frame;
						float time = local_cur_frame_emit / m_plug.frame_num;
						float local_cur_frame_ptcl = -m_emit_frame;
						if(local_cur_frame_ptcl<=PTCL_FRAME_MAX)
						{
							Ptcl ptcl = null;
							int x=m_find_x, y=m_find_y;
							for(int t=BLOCKS*16;t>0;) {
								Block block = m_blocks[y];
								for(; x<16; x++, t--) {
									if (block.ptcls [x].frame == System.Single.MaxValue) {	// == Invalid
										ptcl = block.ptcls [x];
										block.use_count++;
										m_active_num++;
										m_find_x = x+1; m_find_y = y;
										t = 0; break;
									}
								}
								x=0; if(++y >= BLOCKS) y=0;
							}
							m_find_x = x; m_find_y = y;
							if (ptcl == null) continue;
							ptcl.frame = -local_cur_frame_ptcl;
							ptcl.init_pos = start_pos;
							ptcl.init_rot = start_rot_mtx;
							ptcl.pos = Vector3.zero;
							float _scaleratex;
							float _scaleratey;
							{
								// Scale depends on time, the effect's progress through frame_num,
								// not on particle age. In the first quarter an ease-out -u(u-2)
								// takes it from 2.0 to 0.75. Example: time 0.125 gives u 0.5,
								// eased to 0.75, so scale 1.0625.
								float _c_delta_frame = time;
								if (_c_delta_frame < 0.25f) {
									_c_delta_frame *= 4;
									_c_delta_frame = -_c_delta_frame * (_c_delta_frame - 2);
									_scaleratex = 2.0f + -1.25f * _c_delta_frame;
									_scaleratey = 2.0f + -1.25f * _c_delta_frame;
								}
								else {
									_c_delta_frame = (_c_delta_frame - 0.25f) * (4/3f);
									// After the first quarter the scale falls linearly from 0.75
									// to 0.5. A random offset, whose range argument shrinks from
									// 0.25 to 0.1, is added equally to x and y so the quad stays
									// square in proportion.
									float wrk0_f = m_rand.GetFloatSymmetry(0.25f + -0.15f * _c_delta_frame);
									_scaleratex = 0.75f + -0.25f * _c_delta_frame + wrk0_f;
									_scaleratey = 0.75f + -0.25f * _c_delta_frame + wrk0_f;
								}
							}
							ptcl.scale_x = (_scaleratex);
							ptcl.scale_y = (_scaleratey);
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}
			Move(elapsed_frame);
		}
		const float PTCL_FRAME_MAX = 8;
		void Move(float elapsed_frame)
		{
			Vector3 effector_scale, effector_pos, pos, ey, ez;
			Quaternion effector_rot;
			rymMatrix3x3 effector_rot_mtx;
			bool local = base.GetTRS(out effector_pos, out effector_rot , out effector_scale
					, out effector_rot_mtx, out pos, out ey, out ez);
			bool need_move = (elapsed_frame > 0);

			// Vertex&関係の値設定
			Vector2 uv2 = new Vector2(0		 , 0);
			Vector2 uv1 = new Vector2(1		 , 1);
			Vector2 uv_begin, uv_end;
			uv_begin = new Vector2();
			uv_end = new Vector2();
			Color color = m_plug.real_color;
			Color target_col;target_col = new Color();
			m_update_color = true;	// need color update
			target_col.a = color.a;
			// Vertex割り当て計算前の事前準備
			var cam_rot = rymFXObject._cam_rot;
			Vector3 cam_x; Vector3 cam_y;
			Quaternion cam_q = cam_rot*new Quaternion(0,0,0,1);
			base.Rot2Vec(out cam_x, out cam_y, ref cam_q);


			Vector3 size = Vector3.one;
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			foreach (var block in m_blocks) {
				if (block == null) break;
				if (block.use_count <= 0) continue;
				int proceed_num = block.use_count;
				for(int i=15;i>=0;i--)
				{
					Ptcl etq_work02 = block.ptcls[i];
					if (etq_work02.frame == System.Single.MaxValue) continue;

					int vtx_idx = block.idx_top + (i << 2);
					float _delta_frame_f; float _delta_rate;
					if (need_move) {
						float delta_frame;
						if(etq_work02.frame >= 0) { delta_frame = elapsed_frame; etq_work02.frame += delta_frame; }
						else { delta_frame = -etq_work02.frame; etq_work02.frame = delta_frame; }
						if (etq_work02.frame > PTCL_FRAME_MAX) {
							base.ClearVtx(vtx_idx); etq_work02.frame = System.Single.MaxValue;
							block.use_count--; m_active_num--;
							if (--proceed_num == 0) break;
							continue;
						}
						_delta_frame_f = etq_work02.frame;
						_delta_rate = _delta_frame_f * (1/PTCL_FRAME_MAX);
					} else {
						_delta_frame_f = etq_work02.frame;
						_delta_rate = _delta_frame_f * (1/PTCL_FRAME_MAX);
					}

					
					// Rot
					ey = cam_x; ez = cam_y;
					// Scale
					size.x = etq_work02.scale_x;
					size.y = etq_work02.scale_y;
					// Color
					float _r,_g,_b;
					float _delta_rate_4 = _delta_rate;
					// All channels rise from black to 1 over the first 20%. Green then falls to
					// 0.502935 and blue to 0 while red holds 1, and everything reaches 0 at the
					// end.
					if (_delta_rate_4 < 0.2f) {
						_delta_rate_4 *= 5;
						_r = _delta_rate_4;
						_g = _delta_rate_4;
						_b = _delta_rate_4;
					}
					else if (_delta_rate_4 < 0.5f) {
						_delta_rate_4 = (_delta_rate_4 - 0.2f) * (10/3f);
						_r = 1;
						_g = 1 + -0.497065f * _delta_rate_4;
						_b = 1 - _delta_rate_4;
					}
					else {
						_delta_rate_4 = (_delta_rate_4 - 0.5f) * 2;
						_r = 1 + -1 * _delta_rate_4;
						_g = 0.502935f + -0.502935f * _delta_rate_4;
						_b = 0;
					}
					target_col.r = color.r * _r;
					target_col.g = color.g * _g;
					target_col.b = color.b * _b;

					// UV
					if ((etq_work02.unique&0x00010000u) == 0) { uv_begin.x = uv1.x; uv_end.x = uv2.x; }
					else { uv_begin.x = uv2.x; uv_end.x = uv1.x; }
					if ((etq_work02.unique&0x00020000u) == 0) { uv_begin.y = uv1.y; uv_end.y = uv2.y; }
					else { uv_begin.y = uv2.y; uv_end.y = uv1.y; }

					// ローカルならワールド変換
					if (local) {
						pos.x = etq_work02.pos.x * effector_scale.x;
						pos.y = etq_work02.pos.y * effector_scale.y;
						pos.z = etq_work02.pos.z * effector_scale.z;
					} else {
						// pos stays zero, since neither Emit nor Move changes it after emission.
						pos = etq_work02.pos;
					}
					// ローカル回転込みのポジション作る
					etq_work02.init_rot.GetRotate(out pos, ref pos);
					// ワールド変換
					pos.x += effector_pos.x;
					pos.y += effector_pos.y;
					pos.z += effector_pos.z;

					// Undoes the offset added just above, leaving the position relative to the
					// effector.
					pos.x -= effector_pos.x;	// clear add offset for rot calc
					pos.y -= effector_pos.y;	// clear add offset for rot calc
					pos.z -= effector_pos.z;	// clear add offset for rot calc

					float _tmpx = size.x * effector_scale.x;
					float _tmpy = size.y * effector_scale.y;
					ey.x *= _tmpx; ey.y *= _tmpx; ey.z *= _tmpx;
					ez.x *= _tmpy; ez.y *= _tmpy; ez.z *= _tmpy;
					SetVtxPos(vtx_idx, ref pos, ref ey, ref ez);
					SetVtxUV(uvs, vtx_idx, ref uv_begin, ref uv_end);
					SetVtxColor(colors, vtx_idx, ref target_col);
					if (--proceed_num == 0) break;
				}
			}
		}
	};
}
