/*
 * Four nearly identical particle effects derived from rhyme.rymFXParticle2Base. They differ only
 * in the index passed to the base constructor (0 to 3) and in the peak quad size: 120 for the
 * first two, 75 for the last two. Each keeps one Block of 16 particle slots, and each slot maps to
 * a quad of four vertices in the mesh built by Init. Update calls UpdateFx, which spends the emit
 * timer m_emit_frame to place a particle into a free slot every 45 frames, then calls UpdateSpr,
 * which ages each live particle, frees it after 45 frames and writes its quad position, size and
 * color. Update then assigns m_verts back to m_mesh so the vertex writes take effect.
 */
using UnityEngine;

namespace eel
{
	class EeL_slot_light1_01p0 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// One particle slot. frame holds the age in frames, a negative value for a particle just
		/// placed that still carries its lateness, or 3.402823E+38f when the slot is free, which is
		/// the value every slot starts with.
		/// </summary>
		class Ptcl
		{
			public Vector3		    pos			= new Vector3();
			public Vector3		    init_pos	= new Vector3();
			public float		    frame		= 3.402823E+38f;
		}
		/// <summary>
		/// A fixed group of 16 slots. use_count counts slots not holding the free value and lets
		/// UpdateSpr stop scanning early. idx_top is the first vertex index of the group's quads.
		/// </summary>
		class Block
		{
			public int		        use_count;
			public int		        idx_top;
			public Ptcl[]	        ptcls = new Ptcl[16];
			public Block(int idx)
			{
				// With four vertices per slot, slot j uses vertices idx_top + 4*j through idx_top
				// + 4*j + 3.
				idx_top	= idx;
				for(int j = 0;j < 16;j ++) {
					ptcls[j]	= new Ptcl();
				}
			}
		}

		public EeL_slot_light1_01p0(
) : base(0)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num	= 1;

			// Each UV sits 0.707107 from the centre (0.5, 0.5) along one axis, so the texture
			// square is laid on the quad as a diamond whose corners reach past the 0..1 range.
			Vector2[] uvs = new Vector2[]
			{
				new Vector2(-0.207107f, 0.5f),
				new Vector2(0.5f, -0.207107f),
				new Vector2(0.5f, 1.207107f),
				new Vector2(1.207107f, 0.5f)
			};

			// Builds the mesh tinted by the plugin's real_color; the 16 passed here matches the
			// slot count of the one Block below.
			InitMesh(16, new Color(1,1,1,1) * m_plug.real_color, uvs);

			for(int i = 0;i < 1;i ++) {
				// One block at index 0 gives idx_top 0, so its 16 slots cover vertices 0 to 63.
				m_blocks[i]	= new Block(i * 64);
			}
		}

		public override void Update(
		    Camera camera,
		    float elapsed_frame)
		{
			// UpdateFx both emits and calls UpdateSpr, so all vertex writes are done before
			// m_verts is handed to the mesh on the next line.
			UpdateFx(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
		}

		void UpdateFx(
		    float elapsed_frame,
		    float cur_frame,
		    bool enable_skip)
		{
			float	frame	= cur_frame - m_plug.start;

			bool	enable	= m_plug.IsEnable(cur_frame);
			if(enable && CanEmit()) {
				// m_emit_frame counts down by the elapsed frames; once it reaches zero or below,
				// one or more emissions are due.
				m_emit_frame	-= elapsed_frame;
				if(m_emit_frame <= 0) {

					Vector3	rel = m_plug.transform.position;

					// Each pass handles one emission, and passes are 45 frames apart; wait is how
					// many frames ago that emission was due. Example: a timer of 2 and elapsed 50
					// leave -48. The first pass has wait 48 and is skipped, and the timer becomes
					// -3. The second pass places a particle with wait 3, and the timer ends at 42.
					for(;m_emit_frame <= 0;m_emit_frame += 45) {
						
						float	n	= frame;
						float	w	= n / m_plug.frame_num;
						
						float	wait	= -m_emit_frame;
						
						// Emissions more than 45 frames late are dropped, since such a particle
						// would already be past its 45-frame life.
						if(wait <= 45) {
							Ptcl	p	= null;
							{
								// Scans the single block from the stored cursor m_find_x/m_find_y
								// for a slot holding the free value, wrapping find_y back to 0
								// after the one block. If no slot is free, p stays null and this
								// emission places nothing.
								int	find_x	= m_find_x;
								int find_y	= m_find_y;
								int	find_num	= 16;
								while(find_num > 0) {
									Block	block = m_blocks[find_y];
									for(;find_x < 16;find_x ++) {
										if(block.ptcls[find_x].frame 
										    == 3.402823E+38f) {
											p	= block.ptcls[find_x];
											// Both counters are raised here and lowered in
											// UpdateSpr when the particle expires, so they move
											// together.
											block.use_count ++;
											m_active_num	++;
											m_find_x	= find_x + 1;
											m_find_y	= find_y;
											find_num	= 0;
											break;
										}
										find_num	--;
									}
									find_x	= 0;
									find_y	++;
									if(find_y >= 1) {
										find_y	= 0;
									}
								}
								m_find_x	= find_x;
								m_find_y	= find_y;
							}
							if(p != null) {
								// A negative frame marks a new particle whose first age is its
								// lateness; for example, wait 3 stores -3, which UpdateSpr turns
								// into age 3. With wait 0 the stored -0 counts as not negative, so
								// the first update adds elapsed_frame instead.
								p.frame	= -wait;
								p.init_pos	= rel;
								// The local position starts at zero and is not changed later in
								// this class.
								p.pos.x	= p.pos.y	= p.pos.z	= 0;
							}
						}
					}
				}
			}
			
			// Runs on every update even when the plugin is disabled, so particles already placed
			// keep ageing and expire.
			UpdateSpr(elapsed_frame);
		}

		void UpdateSpr(
		    float elapsed_frame)
		{
			Vector3	p, s, rp, rv0, rv1;
			Quaternion	r;
			rhyme.rymMatrix3x3	m;
			// GetTRS fills the emitter position p, the scale s and the rotation matrix m; its
			// result decides below whether the particle offset is scaled by s.
			bool	apply_trs	= GetTRS(out p,
									 out r,
									 out s,
									 out m,
									 out rp,
									 out rv0,
									 out rv1);

			// With no elapsed time, particles are redrawn at their stored age without ageing or
			// expiring.
			bool	update	= elapsed_frame > 0;

			Color	base_color	= m_plug.real_color;
			Color	c	= new Color();
			// Set on every call because every live particle's color is rewritten below.
			m_update_color	= true;
			// Red is taken from real_color unchanged; only green, blue and alpha follow the
			// particle's age.
			c.r	= base_color.r;

			Vector3	v0	= new Vector3(1, 0, 0);
			Vector3	v1	= new Vector3(0, 1, 0);
			Vector3	vs	= new Vector3(1, 1, 1);

			Vector2[]	uvs	= m_uvs;
			Color[]	cols	= m_colors;

			
			foreach(Block block in m_blocks) {
				if(block == null) {
					break;
				}
				if(block.use_count <= 0) {
					continue;
				}
				// A local copy of the live count lets the loop stop once every live particle in
				// the block has been visited, instead of scanning all 16 slots.
				int	use_count	= block.use_count;
				
				for(int j = 15;j >= 0;j --) {

					Ptcl	ptcl = block.ptcls[j];
					if(ptcl.frame == 3.402823E+38f) {
						continue;
					}
					// Slot j's quad starts at vertex idx_top + j*4; for example, slot 5 of block 0
					// starts at vertex 20.
					int vtx_idx = block.idx_top + (j << 2);

					float	e;
					float	frame;
					
					if(update) {
						// A non-negative age advances by the elapsed frames. A negative one
						// belongs to a fresh particle, whose age is set to its lateness from
						// UpdateFx instead.
						if(ptcl.frame >= 0) {
							frame	= elapsed_frame;
							ptcl.frame += frame;
						}else{			
							frame	= -ptcl.frame;
							ptcl.frame = frame;
						}

						// Past 45 frames the quad is cleared, the slot gets the free value back
						// and both live counters drop. The early-exit count still goes down
						// because this particle counted toward use_count.
						if(ptcl.frame > 45) {
							ClearVtx(vtx_idx);
							ptcl.frame = 3.402823E+38f;
							block.use_count --;
							m_active_num	--;
							if(--use_count == 0) {
								break;
							}
							continue;
						}

						// e is the normalised age: 0 at birth, 1 at 45 frames.
						e = ptcl.frame;
						e /= 45;
					}else{
						frame	= ptcl.frame;
						e = frame / 45.0f;
					}
					rv0	= v0;
					rv1	= v1;
					{
						float	t	= e;
						float	cs0;
						float	cs1;
						// Size rises over the first 20 percent of life along t(2 - t), from 0.2 to
						// 1 of the peak, then falls as 1 - 0.5t^2 to half the peak at e = 1.
						// Example: e = 0.1 gives t = 0.5, then 0.5 * 1.5 = 0.75 and scale 0.2 +
						// 0.6 = 0.8, so 96 of 120.
						if(t < 0.2f) {
							{
								t *= 5.0f;
								t = -t * (t - 2);
							}
							cs0	= 0.2f + 0.8f * t;
							cs1	= 0.2f + 0.8f * t;
						}else{
							{
								t = (t - 0.2f) * 1.25f;
								t *= t;
							}
							cs0	= 1.0f + -0.5f * t;
							cs1	= 1.0f + -0.5f * t;
						}
						vs.x	= 120f * cs0;
						vs.y	= 120f * cs1;
					}
					{
						float	t	= e;
						float	g;
						float	b;
						// Green and blue stay at base for the first 20 percent, then fall
						// linearly, reaching 0.502935 of base green and zero blue at e = 1.
						// Example: e = 0.6 gives t = 0.5, green 0.7515 and blue 0.5.
						if(t < 0.2f) {
							t *= 5.0f;
							g	= 1.0f;
							b	= 1.0f;
						}else{
							t = (t - 0.2f) * 1.25f;
							g	= 1.0f + -0.497065f * t;
							b	= 1.0f - t;
						}
						c.g	= base_color.g * g;
						c.b	= base_color.b * b; 
					}
					{
						float	t	= e;
						float	a;
						// Alpha fades in along the same t(2 - t) curve over the first 20 percent
						// (e = 0.1 gives 0.75) and stays at full base alpha after that until the
						// particle is cleared.
						if(t < 0.2f) {
							t *= 5.0f;
							t = -t * (t - 2);
							a	= t;
						}else{
							t = (t - 0.2f) * 1.25f;
							a	= 1f;
						}
						c.a	= base_color.a * a;
					}
					// The local offset is scaled by the emitter scale only when GetTRS reports
					// that its transform applies.
					if(apply_trs) {
						rp.x	= ptcl.pos.x * s.x;
						rp.y	= ptcl.pos.y * s.y;
						rp.z	= ptcl.pos.z * s.z;
					}else{
						rp	= ptcl.pos;
					}
					// The offset and the two unit edge vectors are passed through m before the
					// size is applied.
					m.GetRotate(out rp, ref rp);

					Rot2Vec(ref rv0, ref rv1, ref m);

					rp.x	+= p.x;
					rp.y	+= p.y;
					rp.z	+= p.z;

					rp.x	-= p.x;
					rp.y	-= p.y;
					rp.z	-= p.z;

					// Edge vectors take the curve size times the emitter scale per axis, so with s
					// of 1 and e = 0.2 they are 120 long.
					float	sx	= vs.x * s.x;
					float	sy	= vs.y * s.y;
					rv0.x *= sx;
					rv0.y *= sx;
					rv0.z *= sx;
					rv1.x *= sy;
					rv1.y *= sy;
					rv1.z *= sy;

					// Writes this slot's quad from the centre and the two scaled edge vectors,
					// then writes its color.
					SetVtxPos(vtx_idx,
							  ref rp,
							  ref rv0,
							  ref rv1);

					rhyme.rymFXParticle2Base.SetVtxColor(cols,
                                                      vtx_idx,
                                                      ref c);

					// Counts off this live particle; when none remain, the rest of the block is
					// skipped.
					if(--use_count == 0) {
						break;
					}
				}
			}
		}


		/// <summary>
		/// The only block. Init fills it, and UpdateSpr stops at any null entry.
		/// </summary>
		Block[]		m_blocks	= new Block[1];
	}

	/// <summary>
	/// Uses the same slots, emission timing and curves as EeL_slot_light1_01p0, with index 1 passed
	/// to the base and the same peak size of 120.
	/// </summary>
	class EeL_slot_light1_01p1 : rhyme.rymFXParticle2Base
	{
		class Ptcl
		{
			public Vector3		    pos			= new Vector3();
			public Vector3		    init_pos	= new Vector3();
			public float		    frame		= 3.402823E+38f;
		}
		class Block
		{
			public int		        use_count;
			public int		        idx_top;
			public Ptcl[]	        ptcls = new Ptcl[16];
			public Block(int idx)
			{
				idx_top	= idx;
				for(int j = 0;j < 16;j ++) {
					ptcls[j]	= new Ptcl();
				}
			}
		}

		/// <summary>
		/// Index 1 goes to the base constructor; the sibling classes pass 0, 2 and 3.
		/// </summary>
		public EeL_slot_light1_01p1(
) : base(1)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num	= 1;

			Vector2[] uvs = new Vector2[]
			{
				new Vector2(-0.207107f, 0.5f),
				new Vector2(0.5f, -0.207107f),
				new Vector2(0.5f, 1.207107f),
				new Vector2(1.207107f, 0.5f)
			};

			InitMesh(16, new Color(1,1,1,1) * m_plug.real_color, uvs);

			for(int i = 0;i < 1;i ++) {
				// As in the first class, a single block at idx_top 0 backs all 16 quads.
				m_blocks[i]	= new Block(i * 64);
			}
		}

		public override void Update(
		    Camera camera,
		    float elapsed_frame)
		{
			// Emission, ageing and vertex writes all happen inside UpdateFx, before the vertex
			// array is assigned back to the mesh.
			UpdateFx(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
		}

		void UpdateFx(
		    float elapsed_frame,
		    float cur_frame,
		    bool enable_skip)
		{
			float	frame	= cur_frame - m_plug.start;

			bool	enable	= m_plug.IsEnable(cur_frame);
			if(enable && CanEmit()) {
				m_emit_frame	-= elapsed_frame;
				if(m_emit_frame <= 0) {

					Vector3	rel = m_plug.transform.position;

					// The timer is refilled by 45 per emission, so any timer value left above zero
					// carries into the next update.
					for(;m_emit_frame <= 0;m_emit_frame += 45) {
						
						float	n	= frame;
						float	w	= n / m_plug.frame_num;
						
						float	wait	= -m_emit_frame;
						
						// Lateness above 45 frames drops the emission, because the particle would
						// expire on its first update.
						if(wait <= 45) {
							Ptcl	p	= null;
							{
								int	find_x	= m_find_x;
								int find_y	= m_find_y;
								int	find_num	= 16;
								while(find_num > 0) {
									Block	block = m_blocks[find_y];
									for(;find_x < 16;find_x ++) {
										if(block.ptcls[find_x].frame 
										    == 3.402823E+38f) {
											p	= block.ptcls[find_x];
											block.use_count ++;
											m_active_num	++;
											m_find_x	= find_x + 1;
											m_find_y	= find_y;
											find_num	= 0;
											break;
										}
										find_num	--;
									}
									find_x	= 0;
									find_y	++;
									if(find_y >= 1) {
										find_y	= 0;
									}
								}
								m_find_x	= find_x;
								m_find_y	= find_y;
							}
							if(p != null) {
								// The stored lateness is negative so UpdateSpr can tell a new
								// particle from one that is already ageing.
								p.frame	= -wait;
								p.init_pos	= rel;
								p.pos.x	= p.pos.y	= p.pos.z	= 0;
							}
						}
					}
				}
			}
			
			UpdateSpr(elapsed_frame);
		}

		void UpdateSpr(
		    float elapsed_frame)
		{
			Vector3	p, s, rp, rv0, rv1;
			Quaternion	r;
			rhyme.rymMatrix3x3	m;
			bool	apply_trs	= GetTRS(out p,
									 out r,
									 out s,
									 out m,
									 out rp,
									 out rv0,
									 out rv1);

			bool	update	= elapsed_frame > 0;

			Color	base_color	= m_plug.real_color;
			Color	c	= new Color();
			m_update_color	= true;
			c.r	= base_color.r;

			Vector3	v0	= new Vector3(1, 0, 0);
			Vector3	v1	= new Vector3(0, 1, 0);
			Vector3	vs	= new Vector3(1, 1, 1);

			Vector2[]	uvs	= m_uvs;
			Color[]	cols	= m_colors;

			
			foreach(Block block in m_blocks) {
				if(block == null) {
					break;
				}
				if(block.use_count <= 0) {
					continue;
				}
				int	use_count	= block.use_count;
				
				for(int j = 15;j >= 0;j --) {

					Ptcl	ptcl = block.ptcls[j];
					if(ptcl.frame == 3.402823E+38f) {
						continue;
					}
					int vtx_idx = block.idx_top + (j << 2);

					float	e;
					float	frame;
					
					if(update) {
						if(ptcl.frame >= 0) {
							frame	= elapsed_frame;
							ptcl.frame += frame;
						}else{			
							frame	= -ptcl.frame;
							ptcl.frame = frame;
						}

						// An expired slot gets the free value again, so the scan in UpdateFx can
						// reuse it.
						if(ptcl.frame > 45) {
							ClearVtx(vtx_idx);
							ptcl.frame = 3.402823E+38f;
							block.use_count --;
							m_active_num	--;
							if(--use_count == 0) {
								break;
							}
							continue;
						}

						e = ptcl.frame;
						e /= 45;
					}else{
						frame	= ptcl.frame;
						e = frame / 45.0f;
					}
					rv0	= v0;
					rv1	= v1;
					{
						float	t	= e;
						float	cs0;
						float	cs1;
						if(t < 0.2f) {
							{
								t *= 5.0f;
								t = -t * (t - 2);
							}
							cs0	= 0.2f + 0.8f * t;
							cs1	= 0.2f + 0.8f * t;
						}else{
							{
								t = (t - 0.2f) * 1.25f;
								t *= t;
							}
							cs0	= 1.0f + -0.5f * t;
							cs1	= 1.0f + -0.5f * t;
						}
						// Peak 120: the size goes from 24 at birth to 120 at e = 0.2 and down to
						// 60 at e = 1.
						vs.x	= 120f * cs0;
						vs.y	= 120f * cs1;
					}
					{
						float	t	= e;
						float	g;
						float	b;
						if(t < 0.2f) {
							t *= 5.0f;
							g	= 1.0f;
							b	= 1.0f;
						}else{
							t = (t - 0.2f) * 1.25f;
							g	= 1.0f + -0.497065f * t;
							b	= 1.0f - t;
						}
						c.g	= base_color.g * g;
						c.b	= base_color.b * b; 
					}
					{
						float	t	= e;
						float	a;
						if(t < 0.2f) {
							t *= 5.0f;
							t = -t * (t - 2);
							a	= t;
						}else{
							t = (t - 0.2f) * 1.25f;
							a	= 1f;
						}
						c.a	= base_color.a * a;
					}
					if(apply_trs) {
						rp.x	= ptcl.pos.x * s.x;
						rp.y	= ptcl.pos.y * s.y;
						rp.z	= ptcl.pos.z * s.z;
					}else{
						rp	= ptcl.pos;
					}
					m.GetRotate(out rp, ref rp);

					Rot2Vec(ref rv0, ref rv1, ref m);

					rp.x	+= p.x;
					rp.y	+= p.y;
					rp.z	+= p.z;

					rp.x	-= p.x;
					rp.y	-= p.y;
					rp.z	-= p.z;

					float	sx	= vs.x * s.x;
					float	sy	= vs.y * s.y;
					rv0.x *= sx;
					rv0.y *= sx;
					rv0.z *= sx;
					rv1.x *= sy;
					rv1.y *= sy;
					rv1.z *= sy;

					SetVtxPos(vtx_idx,
							  ref rp,
							  ref rv0,
							  ref rv1);

					rhyme.rymFXParticle2Base.SetVtxColor(cols,
                                                      vtx_idx,
                                                      ref c);

					// Leaves the block once the copied live count reaches zero.
					if(--use_count == 0) {
						break;
					}
				}
			}
		}


		Block[]		m_blocks	= new Block[1];
	}

	/// <summary>
	/// Same as the two classes above except for base index 2 and a peak quad size of 75.
	/// </summary>
	class EeL_slot_light1_01p2 : rhyme.rymFXParticle2Base
	{
		class Ptcl
		{
			public Vector3		    pos			= new Vector3();
			public Vector3		    init_pos	= new Vector3();
			public float		    frame		= 3.402823E+38f;
		}
		class Block
		{
			public int		        use_count;
			public int		        idx_top;
			public Ptcl[]	        ptcls = new Ptcl[16];
			public Block(int idx)
			{
				idx_top	= idx;
				for(int j = 0;j < 16;j ++) {
					ptcls[j]	= new Ptcl();
				}
			}
		}

		/// <summary>
		/// Index 2 goes to the base constructor.
		/// </summary>
		public EeL_slot_light1_01p2(
) : base(2)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num	= 1;

			Vector2[] uvs = new Vector2[]
			{
				new Vector2(-0.207107f, 0.5f),
				new Vector2(0.5f, -0.207107f),
				new Vector2(0.5f, 1.207107f),
				new Vector2(1.207107f, 0.5f)
			};

			InitMesh(16, new Color(1,1,1,1) * m_plug.real_color, uvs);

			for(int i = 0;i < 1;i ++) {
				m_blocks[i]	= new Block(i * 64);
			}
		}

		public override void Update(
		    Camera camera,
		    float elapsed_frame)
		{
			UpdateFx(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
		}

		void UpdateFx(
		    float elapsed_frame,
		    float cur_frame,
		    bool enable_skip)
		{
			float	frame	= cur_frame - m_plug.start;

			bool	enable	= m_plug.IsEnable(cur_frame);
			if(enable && CanEmit()) {
				m_emit_frame	-= elapsed_frame;
				if(m_emit_frame <= 0) {

					Vector3	rel = m_plug.transform.position;

					for(;m_emit_frame <= 0;m_emit_frame += 45) {
						
						float	n	= frame;
						float	w	= n / m_plug.frame_num;
						
						float	wait	= -m_emit_frame;
						
						// As above, only emissions due within the last 45 frames place a particle.
						if(wait <= 45) {
							Ptcl	p	= null;
							{
								int	find_x	= m_find_x;
								int find_y	= m_find_y;
								int	find_num	= 16;
								while(find_num > 0) {
									Block	block = m_blocks[find_y];
									for(;find_x < 16;find_x ++) {
										if(block.ptcls[find_x].frame 
										    == 3.402823E+38f) {
											p	= block.ptcls[find_x];
											block.use_count ++;
											m_active_num	++;
											m_find_x	= find_x + 1;
											m_find_y	= find_y;
											find_num	= 0;
											break;
										}
										find_num	--;
									}
									find_x	= 0;
									find_y	++;
									if(find_y >= 1) {
										find_y	= 0;
									}
								}
								m_find_x	= find_x;
								m_find_y	= find_y;
							}
							if(p != null) {
								// For example, a particle due 10 frames ago is stored as -10 and
								// starts at age 10, so e = 10/45, about 0.22.
								p.frame	= -wait;
								p.init_pos	= rel;
								p.pos.x	= p.pos.y	= p.pos.z	= 0;
							}
						}
					}
				}
			}
			
			UpdateSpr(elapsed_frame);
		}

		void UpdateSpr(
		    float elapsed_frame)
		{
			Vector3	p, s, rp, rv0, rv1;
			Quaternion	r;
			rhyme.rymMatrix3x3	m;
			bool	apply_trs	= GetTRS(out p,
									 out r,
									 out s,
									 out m,
									 out rp,
									 out rv0,
									 out rv1);

			bool	update	= elapsed_frame > 0;

			Color	base_color	= m_plug.real_color;
			Color	c	= new Color();
			m_update_color	= true;
			c.r	= base_color.r;

			Vector3	v0	= new Vector3(1, 0, 0);
			Vector3	v1	= new Vector3(0, 1, 0);
			Vector3	vs	= new Vector3(1, 1, 1);

			Vector2[]	uvs	= m_uvs;
			Color[]	cols	= m_colors;

			
			foreach(Block block in m_blocks) {
				if(block == null) {
					break;
				}
				if(block.use_count <= 0) {
					continue;
				}
				int	use_count	= block.use_count;
				
				for(int j = 15;j >= 0;j --) {

					Ptcl	ptcl = block.ptcls[j];
					if(ptcl.frame == 3.402823E+38f) {
						continue;
					}
					int vtx_idx = block.idx_top + (j << 2);

					float	e;
					float	frame;
					
					if(update) {
						if(ptcl.frame >= 0) {
							frame	= elapsed_frame;
							ptcl.frame += frame;
						}else{			
							frame	= -ptcl.frame;
							ptcl.frame = frame;
						}

						// Lifetime is the same 45 frames as in the other classes; only the size
						// differs.
						if(ptcl.frame > 45) {
							ClearVtx(vtx_idx);
							ptcl.frame = 3.402823E+38f;
							block.use_count --;
							m_active_num	--;
							if(--use_count == 0) {
								break;
							}
							continue;
						}

						e = ptcl.frame;
						e /= 45;
					}else{
						frame	= ptcl.frame;
						e = frame / 45.0f;
					}
					rv0	= v0;
					rv1	= v1;
					{
						float	t	= e;
						float	cs0;
						float	cs1;
						if(t < 0.2f) {
							{
								t *= 5.0f;
								t = -t * (t - 2);
							}
							cs0	= 0.2f + 0.8f * t;
							cs1	= 0.2f + 0.8f * t;
						}else{
							{
								t = (t - 0.2f) * 1.25f;
								t *= t;
							}
							cs0	= 1.0f + -0.5f * t;
							cs1	= 1.0f + -0.5f * t;
						}
						// Peak 75: the size runs from 15 at birth to 75 at e = 0.2 and down to
						// 37.5 at e = 1.
						vs.x	= 75f * cs0;
						vs.y	= 75f * cs1;
					}
					{
						float	t	= e;
						float	g;
						float	b;
						if(t < 0.2f) {
							t *= 5.0f;
							g	= 1.0f;
							b	= 1.0f;
						}else{
							t = (t - 0.2f) * 1.25f;
							g	= 1.0f + -0.497065f * t;
							b	= 1.0f - t;
						}
						c.g	= base_color.g * g;
						c.b	= base_color.b * b; 
					}
					{
						float	t	= e;
						float	a;
						if(t < 0.2f) {
							t *= 5.0f;
							t = -t * (t - 2);
							a	= t;
						}else{
							t = (t - 0.2f) * 1.25f;
							a	= 1f;
						}
						c.a	= base_color.a * a;
					}
					if(apply_trs) {
						rp.x	= ptcl.pos.x * s.x;
						rp.y	= ptcl.pos.y * s.y;
						rp.z	= ptcl.pos.z * s.z;
					}else{
						rp	= ptcl.pos;
					}
					m.GetRotate(out rp, ref rp);

					Rot2Vec(ref rv0, ref rv1, ref m);

					rp.x	+= p.x;
					rp.y	+= p.y;
					rp.z	+= p.z;

					rp.x	-= p.x;
					rp.y	-= p.y;
					rp.z	-= p.z;

					float	sx	= vs.x * s.x;
					float	sy	= vs.y * s.y;
					rv0.x *= sx;
					rv0.y *= sx;
					rv0.z *= sx;
					rv1.x *= sy;
					rv1.y *= sy;
					rv1.z *= sy;

					SetVtxPos(vtx_idx,
							  ref rp,
							  ref rv0,
							  ref rv1);

					rhyme.rymFXParticle2Base.SetVtxColor(cols,
                                                      vtx_idx,
                                                      ref c);

					if(--use_count == 0) {
						break;
					}
				}
			}
		}


		Block[]		m_blocks	= new Block[1];
	}

	/// <summary>
	/// Matches EeL_slot_light1_01p2, passing index 3 to the base with the same peak size of 75.
	/// </summary>
	class EeL_slot_light1_01p3 : rhyme.rymFXParticle2Base
	{
		class Ptcl
		{
			public Vector3		    pos			= new Vector3();
			public Vector3		    init_pos	= new Vector3();
			public float		    frame		= 3.402823E+38f;
		}
		class Block
		{
			public int		        use_count;
			public int		        idx_top;
			public Ptcl[]	        ptcls = new Ptcl[16];
			public Block(int idx)
			{
				idx_top	= idx;
				for(int j = 0;j < 16;j ++) {
					ptcls[j]	= new Ptcl();
				}
			}
		}

		/// <summary>
		/// Index 3 goes to the base constructor.
		/// </summary>
		public EeL_slot_light1_01p3(
) : base(3)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num	= 1;

			Vector2[] uvs = new Vector2[]
			{
				new Vector2(-0.207107f, 0.5f),
				new Vector2(0.5f, -0.207107f),
				new Vector2(0.5f, 1.207107f),
				new Vector2(1.207107f, 0.5f)
			};

			InitMesh(16, new Color(1,1,1,1) * m_plug.real_color, uvs);

			for(int i = 0;i < 1;i ++) {
				m_blocks[i]	= new Block(i * 64);
			}
		}

		public override void Update(
		    Camera camera,
		    float elapsed_frame)
		{
			UpdateFx(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
		}

		void UpdateFx(
		    float elapsed_frame,
		    float cur_frame,
		    bool enable_skip)
		{
			float	frame	= cur_frame - m_plug.start;

			bool	enable	= m_plug.IsEnable(cur_frame);
			if(enable && CanEmit()) {
				m_emit_frame	-= elapsed_frame;
				if(m_emit_frame <= 0) {

					Vector3	rel = m_plug.transform.position;

					for(;m_emit_frame <= 0;m_emit_frame += 45) {
						
						float	n	= frame;
						float	w	= n / m_plug.frame_num;
						
						float	wait	= -m_emit_frame;
						
						// Late emissions beyond one lifetime are skipped here as in the other
						// classes.
						if(wait <= 45) {
							Ptcl	p	= null;
							{
								int	find_x	= m_find_x;
								int find_y	= m_find_y;
								int	find_num	= 16;
								while(find_num > 0) {
									Block	block = m_blocks[find_y];
									for(;find_x < 16;find_x ++) {
										if(block.ptcls[find_x].frame 
										    == 3.402823E+38f) {
											p	= block.ptcls[find_x];
											block.use_count ++;
											m_active_num	++;
											m_find_x	= find_x + 1;
											m_find_y	= find_y;
											find_num	= 0;
											break;
										}
										find_num	--;
									}
									find_x	= 0;
									find_y	++;
									if(find_y >= 1) {
										find_y	= 0;
									}
								}
								m_find_x	= find_x;
								m_find_y	= find_y;
							}
							if(p != null) {
								p.frame	= -wait;
								p.init_pos	= rel;
								p.pos.x	= p.pos.y	= p.pos.z	= 0;
							}
						}
					}
				}
			}
			
			UpdateSpr(elapsed_frame);
		}

		void UpdateSpr(
		    float elapsed_frame)
		{
			Vector3	p, s, rp, rv0, rv1;
			Quaternion	r;
			rhyme.rymMatrix3x3	m;
			bool	apply_trs	= GetTRS(out p,
									 out r,
									 out s,
									 out m,
									 out rp,
									 out rv0,
									 out rv1);

			bool	update	= elapsed_frame > 0;

			Color	base_color	= m_plug.real_color;
			Color	c	= new Color();
			m_update_color	= true;
			c.r	= base_color.r;

			Vector3	v0	= new Vector3(1, 0, 0);
			Vector3	v1	= new Vector3(0, 1, 0);
			Vector3	vs	= new Vector3(1, 1, 1);

			Vector2[]	uvs	= m_uvs;
			Color[]	cols	= m_colors;

			
			foreach(Block block in m_blocks) {
				if(block == null) {
					break;
				}
				if(block.use_count <= 0) {
					continue;
				}
				int	use_count	= block.use_count;
				
				for(int j = 15;j >= 0;j --) {

					Ptcl	ptcl = block.ptcls[j];
					if(ptcl.frame == 3.402823E+38f) {
						continue;
					}
					int vtx_idx = block.idx_top + (j << 2);

					float	e;
					float	frame;
					
					if(update) {
						if(ptcl.frame >= 0) {
							frame	= elapsed_frame;
							ptcl.frame += frame;
						}else{			
							frame	= -ptcl.frame;
							ptcl.frame = frame;
						}

						// After expiry the quad is cleared and the slot returns to the free value.
						if(ptcl.frame > 45) {
							ClearVtx(vtx_idx);
							ptcl.frame = 3.402823E+38f;
							block.use_count --;
							m_active_num	--;
							if(--use_count == 0) {
								break;
							}
							continue;
						}

						e = ptcl.frame;
						e /= 45;
					}else{
						frame	= ptcl.frame;
						e = frame / 45.0f;
					}
					rv0	= v0;
					rv1	= v1;
					{
						float	t	= e;
						float	cs0;
						float	cs1;
						if(t < 0.2f) {
							{
								t *= 5.0f;
								t = -t * (t - 2);
							}
							cs0	= 0.2f + 0.8f * t;
							cs1	= 0.2f + 0.8f * t;
						}else{
							{
								t = (t - 0.2f) * 1.25f;
								t *= t;
							}
							cs0	= 1.0f + -0.5f * t;
							cs1	= 1.0f + -0.5f * t;
						}
						// For example, e = 0.6 gives t = 0.5, scale 1 - 0.125 = 0.875 and size
						// 65.625.
						vs.x	= 75f * cs0;
						vs.y	= 75f * cs1;
					}
					{
						float	t	= e;
						float	g;
						float	b;
						if(t < 0.2f) {
							t *= 5.0f;
							g	= 1.0f;
							b	= 1.0f;
						}else{
							t = (t - 0.2f) * 1.25f;
							g	= 1.0f + -0.497065f * t;
							b	= 1.0f - t;
						}
						c.g	= base_color.g * g;
						c.b	= base_color.b * b; 
					}
					{
						float	t	= e;
						float	a;
						if(t < 0.2f) {
							t *= 5.0f;
							t = -t * (t - 2);
							a	= t;
						}else{
							t = (t - 0.2f) * 1.25f;
							a	= 1f;
						}
						// Alpha is full base alpha from e = 0.2 until the particle is cleared.
						c.a	= base_color.a * a;
					}
					if(apply_trs) {
						rp.x	= ptcl.pos.x * s.x;
						rp.y	= ptcl.pos.y * s.y;
						rp.z	= ptcl.pos.z * s.z;
					}else{
						rp	= ptcl.pos;
					}
					m.GetRotate(out rp, ref rp);

					Rot2Vec(ref rv0, ref rv1, ref m);

					rp.x	+= p.x;
					rp.y	+= p.y;
					rp.z	+= p.z;

					rp.x	-= p.x;
					rp.y	-= p.y;
					rp.z	-= p.z;

					float	sx	= vs.x * s.x;
					float	sy	= vs.y * s.y;
					rv0.x *= sx;
					rv0.y *= sx;
					rv0.z *= sx;
					rv1.x *= sy;
					rv1.y *= sy;
					rv1.z *= sy;

					SetVtxPos(vtx_idx,
							  ref rp,
							  ref rv0,
							  ref rv1);

					rhyme.rymFXParticle2Base.SetVtxColor(cols,
                                                      vtx_idx,
                                                      ref c);

					// Stops once every live particle counted in use_count has been drawn or
					// cleared.
					if(--use_count == 0) {
						break;
					}
				}
			}
		}


		/// <summary>
		/// The single block for this effect, filled in Init.
		/// </summary>
		Block[]		m_blocks	= new Block[1];
	}
}
