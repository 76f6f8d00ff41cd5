/*
 * Runs up to 16 particles from a single pooled block, each drawn as a quad. Update calls Emit,
 * which spawns two particles for every two frames of elapsed time while the plug is enabled, and
 * then calls AssignVertex, which ages, moves, retires and rebuilds each live quad. Update then
 * copies the vertex and UV arrays into the mesh. Particles start inside an ellipse whose height,
 * like their size, shrinks over the plug's run. They fly out with jittered speed, lose green and
 * blue over their life, and step through a 4x4 texture atlas. The pool slots, use counts, search
 * cursor and emission countdown are state shared by the two passes.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    class EeL_btl_team_levelup_01p1 : rhyme.rymFXParticle2Base
    {
		public EeL_btl_team_levelup_01p1():base(2){}

		/// <summary>
		/// Pool of one block of 16 slots; the block count and the 16 per block are literals
		/// repeated in the loops below, so changing the pool size means changing them all together.
		/// </summary>
		Block[] m_blocks = new Block[1]; 
		/// <summary>
		/// use_count is the number of live slots, which lets AssignVertex stop scanning once it has
		/// seen them all; idx_top is the block's first vertex index, and each particle takes 4
		/// vertices from there.
		/// </summary>
		class Block
		{
			public	int	use_count;
			public	int	idx_top;
			public	Ptcl[]	ptcls = new Ptcl[16];
			public	Block(int idx)
			{
				idx_top = idx;
				for(int i=0;i<16;i++){ ptcls[i] = new Ptcl(); }
			}
		}

		class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value is spawn lag not yet applied; any
			/// other value is the age in frames.
			/// </summary>
			public	float	frame = float.MaxValue;

			public	Vector3		pos;
			public	Vector3		init_pos;
			/// <summary>
			/// Emitter rotation captured at birth, so the particle keeps its launch orientation
			/// when the plug later turns.
			/// </summary>
			public	rhyme.rymMatrix3x3	init_rot;
			public	float		life;
			public	Vector3		speed;
			public	Quaternion	rot;
			public	float		scale_x;
			public	float		scale_y;
			/// <summary>
			/// Random bits; bits 16 and 17 choose horizontal and vertical mirroring of the sprite.
			/// </summary>
			public	uint		unique;
		}

		/// <summary>
		/// UV origin of each of 16 cells in a 4x4 atlas, left to right from the top row down; each
		/// cell is a quarter of the texture on each side.
		/// </summary>
		static Vector2[] ms_uvs = {
			new Vector2(0.000f, 0.75f), new Vector2(0.250f, 0.75f), new Vector2(0.500f, 0.75f), new Vector2(0.750f, 0.75f), 
			new Vector2(0.000f, 0.50f), new Vector2(0.250f, 0.50f), new Vector2(0.500f, 0.50f), new Vector2(0.750f, 0.50f), 
			new Vector2(0.000f, 0.25f), new Vector2(0.250f, 0.25f), new Vector2(0.500f, 0.25f), new Vector2(0.750f, 0.25f), 
			new Vector2(0.000f, 0.00f), new Vector2(0.250f, 0.00f), new Vector2(0.500f, 0.00f), new Vector2(0.750f, 0.00f)
		};

		public override void Init()
	    {
			m_max_ptcl_num		= 16;
			Vector2[]	uvs	= new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			// 16 matches the pool size; the per-quad UVs are written later, particle by particle,
			// in AssignVertex.
			InitMesh(16, new Color(1,1,1,1)*m_plug.real_color, uvs );

			// idx_top = i*64 gives each block 64 vertex slots, which is 16 particles times 4
			// vertices.
			for(int i=0;i<1;i++){ m_blocks[i] = new Block(i*64); }
		}
	    
		public override void Update(Camera camera, float elapsed_frame)
		{
			// Emit both spawns particles and, through AssignVertex, rebuilds the vertex data, so
			// the arrays are complete before they reach the mesh.
			Emit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
			m_mesh.uv		= m_uvs;
		}

		/// <summary>
		/// Particles spawned per countdown pass; the countdown is refilled by this same amount, so
		/// the rate works out to one particle per elapsed frame.
		/// </summary>
		const int max_ptcl_num_per_frame = 2;

		void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			// Frames since the plug started; divided by frame_num below to get the 0..1 progress
			// that shrinks the spread and size.
			float	time	= cur_frame - m_plug.start;
			bool	is_enable	= m_plug.IsEnable(cur_frame);
			if(is_enable){
				if(CanEmit()){
						// m_emit_frame is a countdown kept across calls; each loop pass below
						// spends one batch, so a large elapsed_frame can spawn several batches in
						// one call.
						m_emit_frame -= elapsed_frame;
						if(m_emit_frame <= 0f){
						Vector3	pos = m_plug.transform.position;
						Quaternion	rot = m_plug.transform.rotation;
						rhyme.rymMatrix3x3	mtx = new rhyme.rymMatrix3x3();
						mtx.FromQuaternion(ref rot);
						while(m_emit_frame <= 0f){
							float	total_frame	= time;
							// Example: with frame_num 60 and time 30, rate is 0.5 and the vertical
							// spread is 300 + (150 - 300) * 0.5 = 225.
							float	rate		= total_frame / m_plug.frame_num;
							float	range_v_max = 300f + (150f - 300f) * rate;
							for(int emit_cnt=0;emit_cnt<max_ptcl_num_per_frame;emit_cnt++){
								// Frames ago this particle should have been born. Example:
								// countdown 0.5 and elapsed_frame 3 give -2.5, so the first batch
								// is 2.5 frames old; the countdown rises to -0.5 for a second
								// batch 0.5 old, then to 1.5, which ends the loop.
								float	ptcl_time = -m_emit_frame;
								const	float	life_base = 24;
								const	float	life_randam = 8;
								float	life = life_base + m_rand.GetFloatSymmetry(life_randam);
								// A particle whose lag already exceeds its life of about 16 to 32
								// frames would be dead on arrival, so it is not spawned.
								if(ptcl_time <= life)
								{
									Ptcl	ptcl = null;
									int		find_x = m_find_x;
									int		find_y = m_find_y;
									// Checks at most 16 slots, starting at the saved cursor, for
									// one whose frame is float.MaxValue. When every slot is busy
									// ptcl stays null and this spawn is dropped, but the countdown
									// still advances.
									for(int find_cnt=16;find_cnt>0;){
										Block	block = m_blocks[find_y];
										for(;find_x<16;find_x++,find_cnt--){
											if(!(block.ptcls[find_x].frame != float.MaxValue)){
												ptcl = block.ptcls[find_x];
												block.use_count++;
												m_active_num++;
												m_find_x = find_x+1;
												m_find_y = find_y;
												find_cnt = 0;
												break;
											}
										}
										find_x = 0;
										if(++find_y >= 1){ find_y = 0; }
									}
									m_find_x = find_x;
									m_find_y = find_y;
									if(ptcl != null)
									{
										//----------------------------------------
										ptcl.life = life;
										// Stored negative so the first AssignVertex pass turns it
										// into the age and moves the particle by that many frames
										// of speed, placing a late spawn where it would be had it
										// been born on time.
										ptcl.frame = -ptcl_time;
										//----------------------------------------
										ptcl.init_pos = pos;
										ptcl.init_rot = mtx;
										//----------------------------------------
										float	emit_rot = m_rand.GetFloat(rymUtil.radian360);
										// The square root of the random fraction spreads points
										// evenly over the ellipse's area instead of bunching them
										// at the centre; the ellipse reaches 50 to each side and
										// range_v_max up and down.
										float	emit_rad = rymUtil.FastSqrt(m_rand.GetFloat());
								    	ptcl.pos.x	= emit_rad * rymSinCos.Sin(emit_rot)*50f;
								    	ptcl.pos.y	= emit_rad * rymSinCos.Cos(emit_rot)*range_v_max;
								    	ptcl.pos.z	= 0f;
										//----------------------------------------
										float	speed_rot	= m_rand.GetFloatSymmetry(rymUtil.radian360);
										rymUtil.QuaternionZXY(out ptcl.rot,
											speed_rot,
											0f,
											0f
										);
										//----------------------------------------
										ptcl.speed.x	= 1f;
										ptcl.speed.y	= 0f;
										ptcl.speed.z	= 0f;
				   					 	// The unit +X direction is tilted by up to 15 degrees (a
				   					 	// 24th of a turn) about each axis, then scaled below to 8
				   					 	// plus or minus 4 units per frame.
				   					 	rymUtil.RotateZXY(
				   					 		ref ptcl.speed,
											m_rand.GetFloatSymmetry(rymUtil.radian360/24),
											m_rand.GetFloatSymmetry(rymUtil.radian360/24),
											m_rand.GetFloatSymmetry(rymUtil.radian360/24)
				   					 		);
										float	speed = 0.5f*16f;
										const	float	speed_rand = 0.25f*16f;
										speed = speed + m_rand.GetFloatSymmetry(speed_rand);
										ptcl.speed.x *= speed;
										ptcl.speed.y *= speed;
										ptcl.speed.z *= speed;
										//----------------------------------------
										float	size_x,size_y;
										{
											const	float	value_0 = 125f;
											const	float	value_1 = 50f;
											float	rate2	= rate;
											// Size shrinks linearly from 125 at the plug's start
											// to 50 at its end; at rate 0.5 both sides are 87.5.
											size_x	= value_0 + (value_1-value_0)*rate2;
											size_y	= value_0 + (value_1-value_0)*rate2;
										}
										ptcl.scale_x	= size_x;
										ptcl.scale_y	= size_y;
										//----------------------------------------
									    ptcl.unique	= m_rand.GetUIntMax();
									}
								}
							}
							// Refills the countdown by one batch's worth, so emission stays at one
							// particle per elapsed frame whatever the step size.
							m_emit_frame += max_ptcl_num_per_frame;
						}
					}
				}
			}
			// Runs on every call, even while the plug is disabled, so existing particles keep
			// ageing and are retired.
			AssignVertex(elapsed_frame);
		}

		void AssignVertex(float elapsed_frame)
		{
			Vector3	plug_pos, ptcl_scale, ptcl_pos, upvec, rgt;
			Quaternion plug_rot;
			rhyme.rymMatrix3x3 ptcl_rot;
			bool	get_trs = GetTRS(
				out plug_pos, out plug_rot, out ptcl_scale,
				out ptcl_rot,
				out ptcl_pos, out upvec,
				out rgt
			);
			// With zero or negative elapsed time particles are only redrawn; they are not aged,
			// moved or retired.
			bool	is_upd = elapsed_frame > 0;
			Vector2 nrm_uv1 = new Vector2(0, 0), nrm_uv2 = new Vector2(1f, 1f);
			Vector2	uv1 = new Vector2(), uv2 = new Vector2();
			Color	color_u = m_plug.real_color;
			Color	col;
			m_update_color = true;
			col.r = color_u.r;
			col.a = color_u.a;
			Quaternion rotu = new Quaternion();
			Vector3	sclu = new Vector3(1,1,1);

			Vector2[] all_uvs = m_uvs;
			Color[] all_colors = m_colors;

			foreach(Block block in m_blocks)
			{
				if(block == null) break;
				if(block.use_count <= 0) continue;
				int use_cnt = block.use_count;
				// Scans from the last slot down; use_cnt counts the live particles still to visit,
				// so the loop can stop early.
				for(int ptcl_index=16-1;ptcl_index>=0;ptcl_index--)
				{
					Ptcl ptcl = block.ptcls[ptcl_index];
					if(!(ptcl.frame != float.MaxValue)) continue;
					// Each particle owns 4 consecutive vertices from its block's idx_top; slot 5
					// starts at vertex 20.
					int		top		= block.idx_top + (ptcl_index<<2);
					float	range;
					float	time;
					if(is_upd){
						float	dedt;
						// A negative frame is the lag from Emit: it becomes both the age and the
						// step for this first move, in place of elapsed_frame.
						if(ptcl.frame >= 0){
							dedt = elapsed_frame;
							ptcl.frame += dedt;
						}else{
							dedt = - ptcl.frame;
								 ptcl.frame = dedt;
						}
						// Expired: clear its quad, return the slot to the pool and decrement both
						// counters, so the free-slot search and the early exit stay correct.
						if(ptcl.frame > ptcl.life){
							ClearVtx(top);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if(--use_cnt == 0){ break; }
							continue;
						}
						time	= ptcl.frame;
						// Life progress from 0 to 1; it drives the colour, the atlas cell and the
						// easing below.
						range	= time/ptcl.life;
				    	ptcl.pos.x	= ptcl.pos.x + ptcl.speed.x*dedt;
				    	ptcl.pos.y	= ptcl.pos.y + ptcl.speed.y*dedt;
				    	ptcl.pos.z	= ptcl.pos.z + ptcl.speed.z*dedt;
					}else{
						time	= ptcl.frame;
						range	= time/ptcl.life;
					}
					// Ease-out curve range*(2-range): 0 at birth, 1 at death, 0.75 at half life.
					float del = -range*(range-2f);
					rotu		= ptcl.rot;
					sclu.x		= ptcl.scale_x;
					sclu.y		= ptcl.scale_y;
					const	float rate_1	= 1.0f;
					const	float rate_0	= 0.064579f;
					// Green falls from full toward 0.064579 of the plug colour and blue from full
					// to zero along the curve; at half life green is about 0.30 and blue 0.25.
					float rate		= rate_1 + (rate_0-rate_1)*del;
					float rate_2	= 1f - del;
					col.g = color_u.g * rate;
					col.b = color_u.b * rate_2;
					if((ptcl.unique & (1U<<16)) == 0){
						uv1.x	= nrm_uv2.x;
						uv2.x	= nrm_uv1.x;
					}else{
						uv1.x	= nrm_uv1.x;
						uv2.x	= nrm_uv2.x;
					}
					if((ptcl.unique & (1U<<17)) == 0){
						uv1.y	= nrm_uv2.y;
						uv2.y	= nrm_uv1.y;
					}else{
						uv1.y	= nrm_uv1.y;
						uv2.y	= nrm_uv2.y;
					}
					// Atlas cell 0 to 15, advanced evenly over the life; 15.999 keeps range 1 from
					// reaching index 16. At range 0.5 this is cell 7, with origin (0.75, 0.5).
					uint texidx	= (uint)(15.999f * range);
					// On a mirrored axis uv1 ends on the cell's far edge and uv2 on its near edge.
					// Example: cell 7 mirrored in x gives uv1.x = 1 - 0.25 + 0.25 = 1.0 and uv2.x
					// = 0.75.
					if((ptcl.unique & (1U<<16)) == 0){
						uv1.x	-= (1f - ms_uvs[texidx].x);
						uv1.x	+= 1f/4;
						uv2.x	= uv1.x - (1f/4);
					}else{
						uv1.x	+= ms_uvs[texidx].x;
						uv2.x	= uv1.x + (1f/4);
					}
					if((ptcl.unique & (1U<<17)) == 0){
						uv1.y	-= (1f - ms_uvs[texidx].y);
						uv1.y	+= 1f/4;
						uv2.y	= uv1.y - (1f/4);
					}else{
						uv1.y	+= ms_uvs[texidx].y;
						uv2.y	= uv1.y + (1f/4);
					}
					if(get_trs){
						ptcl_pos.x	= ptcl.pos.x * ptcl_scale.x;
						ptcl_pos.y	= ptcl.pos.y * ptcl_scale.y;
						ptcl_pos.z	= ptcl.pos.z * ptcl_scale.z;
					}else{
						ptcl_pos	= ptcl.pos;
					}
					// Rotated by the birth-time emitter rotation and offset by the birth position,
					// then expressed relative to the plug's current position, so the particle
					// keeps its launch placement as the plug moves.
					ptcl.init_rot.GetRotate(out ptcl_pos, ref ptcl_pos);
					ptcl_pos.x	= ptcl_pos.x + ptcl.init_pos.x;
					ptcl_pos.y	= ptcl_pos.y + ptcl.init_pos.y;
					ptcl_pos.z	= ptcl_pos.z + ptcl.init_pos.z;
					Rot2Vec(out upvec, out rgt, ref rotu);
					ptcl_pos.x	= ptcl_pos.x - plug_pos.x;
					ptcl_pos.y	= ptcl_pos.y - plug_pos.y;
					ptcl_pos.z	= ptcl_pos.z - plug_pos.z;
					float xscl	= sclu.x * ptcl_scale.x;
					float yscl	= sclu.y * ptcl_scale.y;
					// Shifts the quad back along its right axis by a fifth of its scaled y size
					// before the axes themselves are scaled.
					float tscl	= -0.2f*yscl;
					ptcl_pos.x	+= rgt.x*tscl;
					ptcl_pos.y	+= rgt.y*tscl;
					ptcl_pos.z	+= rgt.z*tscl;
					upvec.x		*= xscl;
					upvec.y		*= xscl;
					upvec.z		*= xscl;
					rgt.x		*= yscl;
					rgt.y		*= yscl;
					rgt.z		*= yscl;
	
					SetVtxPos(top, ref ptcl_pos, ref upvec, ref rgt );
					SetVtxUV(all_uvs, top, ref uv1, ref uv2 );
					SetVtxColor(all_colors, top, ref col );
					// Stop once the last live particle in this block has been drawn.
					if(--use_cnt == 0){ break; }
				}
			}
		}
    }
}
