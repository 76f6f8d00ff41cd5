/*
 * Produces short bursts of particles that start on a unit circle and slide outward while slowing,
 * each showing one quarter of the texture. Whenever the countdown m_emit_frame runs out,
 * update_local fires a batch of about 3 ± 2 particles and then adds a random delay of 15 ± 8
 * frames. proc_update then ages, moves and frees particles and writes each live one as a quad into
 * the shared vertex, UV and color arrays, which Update copies to the mesh. The low 16 bits of each
 * particle's unique value choose its quarter of the texture through ms_uvs.
 */
namespace eel
{

using UnityEngine;

/// <summary>
/// EL_raid_bustling_01p3
/// </summary>
class EeL_raid_bustling_01p3 : rhyme.rymFXParticle2Base
{
	/// <summary>
	/// There is only one block of sixteen slots, and the slot search always wraps find_y back to 0.
	/// </summary>
	Block[] m_blocks = new Block[1];

	public EeL_raid_bustling_01p3()
		:base(3)
	{
	}

	/// <summary>
	/// The lower-left corners of the four half-by-half texture cells. proc_update adds 0.5 to each
	/// corner to get the opposite corner.
	/// </summary>
	private readonly static Vector2[] ms_uvs = new Vector2[4]{
		new Vector2(0.0f,0.5f),
		new Vector2(0.5f,0.5f),
		new Vector2(0.0f,0.0f),
		new Vector2(0.5f,0.0f)
	};
	public override void Init()
	{
		m_max_ptcl_num = 1;

		Vector2[] uvs = new Vector2[4]{
			new Vector2(0, 0),
			new Vector2(0, 0),
			new Vector2(0, 0),
			new Vector2(0, 0)
		};

		// The color tint is white, so the plugin color passes through unchanged.
		InitMesh(16, new Color(1.0f,1.0f,1.0f,1.0f)*m_plug.real_color, uvs );

		for(int i=0;i<1;i++){
			// Each slot owns four vertices, so one block spans 64 vertices.
			m_blocks[i] = new Block(i*64);
		}
	}

	public override void Update( Camera camera, float elapsed_frame )
	{
		update_local( elapsed_frame, m_fx.GetCurFrame(), true );

		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	void update_local( float elapsed_frame, float cur_frame, bool enable_skip )
	{
		float plugin_step = cur_frame-m_plug.start;
		bool enable = m_plug.IsEnable( cur_frame );

		if( enable )
		{
			if( CanEmit() )
			{
				m_emit_frame -= elapsed_frame;

				if(m_emit_frame <= 0.0f){
					Vector3 init_pos = m_plug.transform.position;

					while(m_emit_frame <= 0.0f){
						float cur_step = plugin_step;
						float cur_step_rate = cur_step/m_plug.frame_num;

						float vertex_num_float = 3.0f+m_rand.GetFloatSymmetry(2);
						// Adding 0.1 before truncation keeps values just below a whole number from
						// dropping a particle. For example, 2.95 becomes 3 rather than 2.
						int vertex_num = (int)(vertex_num_float+0.1f);
						if(vertex_num>0){
							float local_frame = -m_emit_frame;

							for(;vertex_num > 0;vertex_num--){
								// Lives only 3 ± 1 frames, so a batch that is late by more than
								// that spawns nothing.
								float imp_frame = 3+m_rand.GetFloatSymmetry(1);
								if( local_frame <= imp_frame )
								{
									Ptcl ptcl = null;

									// Looks for a free slot from the saved cursor. If the pool is
									// full, the particle is dropped.
									int find_x = m_find_x;
									int find_y = m_find_y;
									int count = 16;
									while(count > 0){
										Block block = m_blocks[find_y];

										while(find_x < 16){
											if( block.ptcls[find_x].frame == Ptcl.M_FRAME_MAX ){
												ptcl = block.ptcls[find_x];
												block.use_count++;
												m_active_num++;
												m_find_x = find_x + 1;
												m_find_y = find_y;
												count = 0;
												break;
											}
											find_x++;
											count--;
										}
										find_x = 0;

										find_y++;
										if(find_y >= (1) ){ find_y = 0; }
									}
									m_find_x = find_x;
									m_find_y = find_y;

									if(ptcl!=null){
										ptcl.life = imp_frame;
										// A negative frame marks a fresh particle; proc_update
										// turns it into an age of local_frame.
										ptcl.frame = -local_frame;
										ptcl.init_pos = init_pos;

										{
											// Picks a random point on the unit circle in the xy
											// plane.
											float z = m_rand.GetFloat(6.283185307179586476925286766559f);
											ptcl.pos.x = rhyme.rymSinCos.Sin(z);
											ptcl.pos.y = rhyme.rymSinCos.Cos(z);
										ptcl.pos.z = 0;
										}

										{
											float z = m_rand.GetFloatSymmetry(6.283185307179586476925286766559f);
											rhyme.rymUtil.QuaternionZXY( out ptcl.rot, z, 0, 0 );
										}

										// The speed points radially outward from the centre, with
										// a length of 0.5 ± 0.2.
										ptcl.speed = ptcl.pos;
										ptcl.speed.Normalize();
										{
											float speed = 0.5f
											              +m_rand.GetFloatSymmetry(0.2f);
											ptcl.speed.x = ptcl.speed.x*speed;
											ptcl.speed.y = ptcl.speed.y*speed;
											ptcl.speed.z = ptcl.speed.z*speed;
										}

										{
											float ofs = m_rand.GetFloatSymmetry(1);
											float scale_x = 1.5f+ofs;
											float scale_y = 1.5f+ofs;
											ptcl.scale_x = scale_x;
											ptcl.scale_y = scale_y;
										}

										ptcl.unique = m_rand.GetUIntMax();
										// Keeps the high 16 bits and reduces the low 16 bits
										// modulo 4, so that ms_uvs is indexed 0 to 3.
										ptcl.unique = (ptcl.unique&0xffff0000) | ((ptcl.unique&0xffff)%4);
									}
								}
							}
						}

						{
							float emit_frame = 15+m_rand.GetFloatSymmetry(8);
							// The delay is clamped to at least one frame so the emission loop
							// always finishes.
							m_emit_frame += emit_frame>=1.0f?emit_frame:1.0f;
						}
					}
				}
			}
		}

		proc_update( elapsed_frame );
	}

	void proc_update(
		  float elapsed_frame
	){
		Vector3 plug_pos;
		Vector3 plug_scale;
		Quaternion plug_rot;
		rhyme.rymMatrix3x3 plug_rmat;
		Vector3 org;
		Vector3 x;
		Vector3 y;
		// When use_plug_matrix is true, local positions are scaled by plug_scale before rotation.
		bool use_plug_matrix = GetTRS(out plug_pos, out plug_rot, out plug_scale, out plug_rmat, out org, out x, out y);

		bool is_update = (elapsed_frame > 0);

		Vector2 uv_zero = new Vector2(0,0);
		Vector2 uv_one = new Vector2(1,1);
		Vector2 uv0 = new Vector2(0,0);
		Vector2 uv1 = new Vector2(0,0);
		Color mycol = new Color(m_plug.real_color.r,m_plug.real_color.g,m_plug.real_color.b,m_plug.real_color.a);

		bool enable_update_color = (m_plug.update_color || m_update_color);

		Quaternion build_rot = new Quaternion();
		Vector3 scale = new Vector3(1,1,1);
		Vector2[] MY_uvs = m_uvs;
		Color[] MY_colors = m_colors;

		for(
			int blocks_pos=0
			   ,blocks_end=m_blocks.Length
			;blocks_pos < blocks_end
			;blocks_pos++
		){
			Block block = m_blocks[blocks_pos];
			if( block == null ){	break;	}
			if(block.use_count <= 0){	continue;	}

			// This local count ends the slot loop once every live particle has been handled.
			int use_count = (int)block.use_count;

			for(
				int ptcl_pos = 16-1
				;ptcl_pos >= 0
				;ptcl_pos--
			){
				Ptcl ptcl = block.ptcls[ptcl_pos];	if( ptcl.frame == Ptcl.M_FRAME_MAX ){	continue;	}

				int vtx_pos = block.idx_top + (ptcl_pos<<2);

				float ptcl_ofs;
				float ptcl_frame;
				float ptcl_rate;

				if(is_update)
				{
					// A fresh particle takes its head start as its age and as this step's
					// movement; a running one ages by elapsed_frame.
					if( ptcl.frame >= 0.0f ){
						ptcl_ofs = elapsed_frame;

						ptcl.frame += elapsed_frame;
					}else{
						ptcl_ofs = -ptcl.frame;

						ptcl.frame = ptcl_ofs;
					}

					// An expired particle has its quad cleared and its slot freed, and the block
					// and global counters drop by one.
					if( ptcl.frame > ptcl.life ) {
						ClearVtx( vtx_pos );
						ptcl.frame = Ptcl.M_FRAME_MAX;
						block.use_count--;
						m_active_num--;

						if((--use_count) == 0){	break;	}

						continue;
					}

					ptcl_frame = ptcl.frame;
					ptcl_rate = ptcl_frame/ptcl.life;
					{
						float vel;
						{
							float tmp = ptcl_rate;// rate
							// The velocity factor 1-rate slows the particle linearly to a stop at
							// the end of its life.
							vel = 1.0f-tmp;
						}
						ptcl_ofs *= vel;
					}

					ptcl.pos.x += ptcl.speed.x*ptcl_ofs;
					ptcl.pos.y += ptcl.speed.y*ptcl_ofs;
						ptcl.pos.z += ptcl.speed.z*ptcl_ofs;
				}else{
					ptcl_frame = ptcl.frame;
					ptcl_rate = ptcl_frame/ptcl.life;
				}

				build_rot = ptcl.rot;

				float scale_x;
				float scale_y;
				{
					float rate = ptcl_rate;

					// The quad first stretches y from 1 to 1.5 and then widens x from 1 to 2 while
					// y shrinks back to 1. For example, rate 0.6 maps to 0.5, giving x 1.5 and y
					// 1.25.
					if(rate < 0.2f) {
						rate *= 5.0f;
						scale_x = 1.0f;
						scale_y = 1.0f+0.5f*rate;
					}else{
						rate = (rate-0.2f)*1.25f;
						scale_x = 1.0f+rate;
						scale_y = 1.5f+(-0.5f)*rate;
					}
				}
				scale.x = ptcl.scale_x*scale_x;
				scale.y = ptcl.scale_y*scale_y;

				uv0.x = uv_zero.x;
				    uv1.x = uv_one.x;
				uv0.y = uv_zero.y;
				    uv1.y = uv_one.y;
				{
					// Offsets the UVs to the chosen cell. For example, index 1 gives uv0 (0.5,
					// 0.5) and uv1 (1, 1).
					float tmp = ms_uvs[ptcl.unique&0xffff].x;
					uv0.x += tmp;
					uv1.x = uv0.x+0.5f;
				}
				{
					float tmp = ms_uvs[ptcl.unique&0xffff].y;
					uv0.y += tmp;
					uv1.y = uv0.y+0.5f;
				}

				{
					if(use_plug_matrix){
						org.x = ptcl.pos.x*plug_scale.x;
						org.y = ptcl.pos.y*plug_scale.y;
						org.z = ptcl.pos.z*plug_scale.z;
					}else{
						org = ptcl.pos;
					}

					// Rotating into the plugin frame and adding plug_pos is undone after
					// Rot2VecBB, so the vertices stay relative to plug_pos.
					plug_rmat.GetRotate(out org,ref org);
					org.x += plug_pos.x;
					org.y += plug_pos.y;
					org.z += plug_pos.z;

					Rot2VecBB(out x,out y, ref build_rot);

					org.x -= plug_pos.x;
					org.y -= plug_pos.y;
					org.z -= plug_pos.z;

					float size_x = scale.x*plug_scale.x;
					float size_y = scale.y*plug_scale.y;
					x.x *= size_x;
					x.y *= size_x;
					x.z *= size_x;
					y.x *= size_y;
					y.y *= size_y;
					y.z *= size_y;
				}

				SetVtxPos( vtx_pos, ref org, ref x,ref y);

				SetVtxUV( MY_uvs, vtx_pos, ref uv0, ref uv1 );

				if(enable_update_color){
					// Writes the full plugin color with no fade, and only when enable_update_color
					// is true.
					SetVtxColor( MY_colors, vtx_pos, ref mycol );
				}

				if((--use_count) == 0){	break;	}
			}
		}	// of blocks
	}

	/// <summary>
	/// ptcl
	/// </summary>
	class Ptcl
	{
		public const float M_FRAME_MAX = float.MaxValue;

		// position
		public Vector3	pos;

		public Vector3	init_pos;

		// life
		public float	life;

		// build_rot
		public Vector3	speed;
		public Quaternion	rot;

		// scale
		public float	scale_x;
		public float	scale_y;

		// frame
		public float	frame = M_FRAME_MAX;

		// unique
		public uint		unique;
	}

	/// <summary>
	/// block
	/// </summary>
	class Block
	{
		// slot
		public int		use_count;

		// idx_top
		public int	idx_top;

		// ptcl
		public Ptcl[]	ptcls = new Ptcl[16];

		/// <summary>
		/// Every slot starts free because frame defaults to M_FRAME_MAX.
		/// </summary>
		public Block( int idx )
		{
			idx_top = idx;

			for( int n=0; n < 16; ++n )
			{
				ptcls[n] = new Ptcl();
			}
		}
	}

}

}
