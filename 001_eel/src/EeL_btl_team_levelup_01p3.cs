/*
 * Spawns flat stretched quads centred on the emitter while the plug is enabled, one for every two
 * elapsed frames, each living about 4 to 12 frames. Update calls Emit, which takes a free slot
 * from a 16-slot pool, sets its life, zero offset, random size and random bits, and then calls
 * AssignVertex. That pass ages and retires particles and rewrites each quad's vertices, colour and
 * UVs, which Update then copies into the mesh. Quads never move; green and blue ease out, alpha
 * falls along 1 - range², and the texture jumps among four cells of one row.
 */
using UnityEngine;

namespace eel
{
    class EeL_btl_team_levelup_01p3 : rhyme.rymFXParticle2Base
    {
		public EeL_btl_team_levelup_01p3():base(4){}

		/// <summary>
		/// One block of 16 slots; the literals 1 and 16 in the loops below depend on this size.
		/// </summary>
		Block[] m_blocks = new Block[1]; 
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
			/// float.MaxValue means free, a negative value is spawn lag still to apply, and any
			/// other value is the age in frames.
			/// </summary>
			public	float	frame = float.MaxValue;

			public	Vector3		pos;
			public	Vector3		init_pos;
			public	float		life;
			public	float		scale_x;
			public	float		scale_y;
			/// <summary>
			/// Random bits that choose mirroring (bits 16 and 17) and seed the cell choice.
			/// </summary>
			public	uint		unique;
		}

		/// <summary>
		/// Four cells in a single row, each a quarter wide and the full texture high.
		/// </summary>
		static Vector2[] ms_uvs = {
			new Vector2(0.000f, 0.00f), new Vector2(0.250f, 0.00f), new Vector2(0.500f, 0.00f), new Vector2(0.750f, 0.00f)
		};

		public override void Init()
	    {
			// The pool itself still holds 16 slots, and the mesh below is built for 16 quads.
			m_max_ptcl_num		= 2;
			Vector2[]	uvs	= new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh(16, new Color(1,1,1,1)*m_plug.real_color, uvs );

			for(int i=0;i<1;i++){ m_blocks[i] = new Block(i*64); }
		}
	    
		public override void Update(Camera camera, float elapsed_frame)
		{
			Emit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
			m_mesh.uv		= m_uvs;
		}

		/// <summary>
		/// Refilling the countdown by 8/4 = 2 per single spawn gives one particle every two elapsed
		/// frames.
		/// </summary>
		const int max_ptcl_num_per_frame = 8;

		void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float	time	= cur_frame - m_plug.start;
			bool	is_enable	= m_plug.IsEnable(cur_frame);
			if(is_enable){
				if(CanEmit()){
						// The countdown persists between calls; each loop pass below spawns one
						// particle, with lag equal to how far the countdown fell below zero.
						m_emit_frame -= elapsed_frame;
						if(m_emit_frame <= 0f){
						Vector3	pos = m_plug.transform.position;
						while(m_emit_frame <= 0f){
							float	ptcl_time = -m_emit_frame;
							float	life = 8f + m_rand.GetFloatSymmetry(4f);
							// Spawns whose lag already exceeds their life are skipped.
							if(ptcl_time <= life)
							{
								Ptcl	ptcl = null;
								int		find_x = m_find_x;
								int		find_y = m_find_y;
								// Checks at most 16 slots from the saved cursor; when all are busy
								// the spawn is dropped but the countdown still moves on.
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
									// The negative value carries the lag into AssignVertex, which
									// converts it to the starting age.
									ptcl.frame = -ptcl_time;
									//----------------------------------------
									ptcl.init_pos = pos;
									//----------------------------------------
							    	ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
									//----------------------------------------
									{
										float	range_x = 375;
										float	range_y = 40;
										const	float	rande_x = 75;
										const	float	rande_y = 2.5f;
										// Example: a roll of +0.5 on each axis gives a quad 412.5
										// wide and 41.25 high.
										range_x += m_rand.GetFloatSymmetry(rande_x);
										range_y += m_rand.GetFloatSymmetry(rande_y);
										ptcl.scale_x	= range_x;
										ptcl.scale_y	= range_y;
									}
									//----------------------------------------
								    ptcl.unique	= m_rand.GetUIntMax();
								}
							}
							m_emit_frame += (float)max_ptcl_num_per_frame/4;
						}
					}
				}
			}
			// Runs even while the plug is disabled, so existing quads still age out.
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
			// When elapsed_frame is zero or negative, quads are redrawn but not aged or retired.
			bool	is_upd = elapsed_frame > 0;
			Vector2 nrm_uv1 = new Vector2(0, 0), nrm_uv2 = new Vector2(1f, 1f);
			Vector2	uv1 = new Vector2(), uv2 = new Vector2();
			Color	color_u = m_plug.real_color;
			Color	col;
			m_update_color = true;
			col.r = color_u.r;
			Vector3	normal = new Vector3(1,0,0);
			Vector3	btnnrm = new Vector3(0,1,0);
			Vector3	sclu = new Vector3(1,1,1);

			Vector2[] all_uvs = m_uvs;
			Color[] all_colors = m_colors;

			foreach(Block block in m_blocks)
			{
				if(block == null) break;
				if(block.use_count <= 0) continue;
				int use_cnt = block.use_count;
				for(int ptcl_index=16-1;ptcl_index>=0;ptcl_index--)
				{
					Ptcl ptcl = block.ptcls[ptcl_index];
					if(!(ptcl.frame != float.MaxValue)) continue;
					int	top	= block.idx_top + (ptcl_index<<2);
					float	range;
					float	time;
					if(is_upd){
						float dedt;
						// The lag becomes the age on the first update; after that the age grows by
						// elapsed_frame.
						if(ptcl.frame >= 0){
							dedt = elapsed_frame;
							ptcl.frame += dedt;
						}else{
							dedt = - ptcl.frame;
								 ptcl.frame = dedt;
						}
						// Past its life: clear the four vertices, free the slot and update both
						// counters.
						if(ptcl.frame > ptcl.life){
							ClearVtx(top);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if(--use_cnt == 0){ break; }
							continue;
						}
						time	= ptcl.frame;
						range	= time/ptcl.life;
					}else{
						time	= ptcl.frame;
						range	= time/ptcl.life;
					}
					// Fresh axes each pass, since Rot2Vec and the scaling below modify them
					// through ref.
					normal			= new Vector3(1,0,0);
					btnnrm			= new Vector3(0,1,0);
					sclu.x			= ptcl.scale_x;
					sclu.y			= ptcl.scale_y;
					const	float rate_1	= 0.753425f;
					const	float rate_0	= 0.252446f;
					float del = -range*(range-2f);
					// Green and blue ease from 0.753425 and 0.252446 of the plug colour down to
					// zero; at range 0.25 the curve is 0.4375, leaving about 0.424 and 0.142.
					col.g = color_u.g * (rate_1 - rate_1*del);
					col.b = color_u.b * (rate_0 - rate_0*del);
					// Alpha follows 1 - range², so it fades slowly at first and fastest near the
					// end.
					del = 1f - range*range;
					col.a = color_u.a * del;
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
					// The cell index is fixed within each quarter of the life but scrambled with
					// the particle's random bits, so neighbouring particles flicker through cells
					// 0 to 3 out of step.
					uint texidx	= (((uint)(3.999999f * range) + ptcl.unique) * 1103515245 + 12345)>>16 & 0x03;
					if((ptcl.unique & (1U<<16)) == 0){
						uv1.x	-= (1f - ms_uvs[texidx].x);
						uv1.x	+= 1f/4;
						uv2.x	= uv1.x - (1f/4);
					}else{
						uv1.x	+= ms_uvs[texidx].x;
						uv2.x	= uv1.x + (1f/4);
					}
					// Each cell covers the full height, so y steps by 1.
					if((ptcl.unique & (1U<<17)) == 0){
						uv1.y	-= (1f - ms_uvs[texidx].y);
						uv1.y	+= 1f/1;
						uv2.y	= uv1.y - (1f/1);
					}else{
						uv1.y	+= ms_uvs[texidx].y;
						uv2.y	= uv1.y + (1f/1);
					}
					if(get_trs){
						ptcl_pos.x	= ptcl.pos.x * ptcl_scale.x;
						ptcl_pos.y	= ptcl.pos.y * ptcl_scale.y;
						ptcl_pos.z	= ptcl.pos.z * ptcl_scale.z;
					}else{
						ptcl_pos	= ptcl.pos;
					}
					// Uses the plug's current rotation, so these quads follow the emitter's
					// turning rather than keeping a birth orientation.
					ptcl_rot.GetRotate(out ptcl_pos, ref ptcl_pos);
					Rot2Vec(ref normal, ref btnnrm, ref ptcl_rot);
					ptcl_pos.x	= ptcl_pos.x + plug_pos.x;
					ptcl_pos.y	= ptcl_pos.y + plug_pos.y;
					ptcl_pos.z	= ptcl_pos.z + plug_pos.z;
					ptcl_pos.x	= ptcl_pos.x - plug_pos.x;
					ptcl_pos.y	= ptcl_pos.y - plug_pos.y;
					ptcl_pos.z	= ptcl_pos.z - plug_pos.z;
					// Width and height are scaled by the scale from GetTRS.
					float xscl	= sclu.x * ptcl_scale.x;
					float yscl	= sclu.y * ptcl_scale.y;
					normal.x	*= xscl;
					normal.y	*= xscl;
					normal.z	*= xscl;
					btnnrm.x	*= yscl;
					btnnrm.y	*= yscl;
					btnnrm.z	*= yscl;
	
					SetVtxPos(top, ref ptcl_pos, ref normal, ref btnnrm );
					SetVtxUVRot90(all_uvs, top, ref uv1, ref uv2 );
					SetVtxColor(all_colors, top, ref col );
					// Ends the scan once all live particles in the block are drawn.
					if(--use_cnt == 0){ break; }
				}
			}
		}
    }
}
