/*
 * Drives a particle effect. Update calls update_local, which starts new particles in a fixed pool
 * and then calls proc_update. proc_update ages and moves every live particle and writes it into
 * the shared vertex, UV and color arrays, and Update then copies the vertices and UVs to the mesh.
 * The countdown m_emit_frame paces spawning: each time it reaches zero or below, a batch of up to
 * five particles starts and the countdown moves back five frames. The pool is one Block of sixteen
 * Ptcl slots, and each slot owns four consecutive vertices.
 */
namespace eel
{

using UnityEngine;

/// <summary>
/// EL_raid_bustling_01p1
/// </summary>
class EeL_raid_bustling_01p1 : rhyme.rymFXParticle2Base
{
	/// <summary>
	/// There is only one block, so the slot search in update_local wraps find_y back to 0 after
	/// every pass.
	/// </summary>
	Block[] m_blocks = new Block[1];

	public EeL_raid_bustling_01p1()
		:base(1)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num = 15;

		Vector2[] uvs = new Vector2[4]{
			new Vector2(0, 0),
			new Vector2(0, 0),
			new Vector2(0, 0),
			new Vector2(0, 0)
		};

		// The UVs start at zero; proc_update writes each particle's UVs with SetVtxUV.
		InitMesh(16, new Color(0.50293499f,0.50293499f,0.49119401f,1.0f)*m_plug.real_color, uvs );

		for(int i=0;i<1;i++){
			// idx_top is the block's first vertex index. Four vertices per slot times 16 slots
			// gives 64 vertices per block, hence i*64.
			m_blocks[i] = new Block(i*64);
		}
	}

	public override void Update( Camera camera, float elapsed_frame )
	{
		// Positions and UVs are built in m_verts and m_uvs first and only then copied onto the
		// mesh.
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
				// For example, with m_emit_frame at 0 and elapsed_frame 12, the loop below runs at
				// -12, -7 and -2. That starts three batches and leaves the countdown at 3.
				m_emit_frame -= elapsed_frame;

				if(m_emit_frame <= 0.0f){
					Vector3 init_pos = m_plug.transform.position;

					while(m_emit_frame <= 0.0f){
						float cur_step = plugin_step;
						float cur_step_rate = cur_step/m_plug.frame_num;

						int vertex_num = 5;
						// local_frame is how many frames late this batch is; the particle gets it
						// as a head start.
						float local_frame = -m_emit_frame;

						for(;vertex_num > 0;vertex_num--){
							float imp_frame = 30 + m_rand.GetFloatSymmetry(15);
							// A particle whose lifetime is shorter than its lateness would already
							// be dead, so it is skipped.
							if( local_frame <= imp_frame )
							{
								Ptcl ptcl = null;

								int find_x = m_find_x;
								int find_y = m_find_y;
								int count = 16;
								// Searches for a free slot starting at the saved cursor and wraps
								// round the block. If no slot is free, ptcl stays null and this
								// particle is dropped.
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
									// A negative frame marks a fresh particle; on its first update
									// proc_update turns it into an age of local_frame.
									ptcl.frame = -local_frame;
									ptcl.init_pos = init_pos;

									ptcl.pos.x = m_rand.GetFloatSymmetry(5);
									ptcl.pos.y = 0;
									ptcl.pos.z = m_rand.GetFloatSymmetry(5);

									// Random roll about z of π/2 ± 3π/2, stored in rot to orient
									// the quad.
									float dir_z = 1.5707963267948966192313216916398f
									             +m_rand.GetFloatSymmetry(4.7123889803846898576939650749193f);
									rhyme.rymUtil.QuaternionZXY( out ptcl.rot, dir_z, 0, 0 );

									ptcl.speed.x = 0;
									ptcl.speed.y = 0;
									// The speed starts along -z, is tilted by up to ±π/6 about
									// each axis, and is then scaled to 10 ± 5.
									ptcl.speed.z = -1.0f;

									rhyme.rymUtil.RotateZXY( ref ptcl.speed
										,m_rand.GetFloatSymmetry(3.1415926535897932384626433832795f*0.16666666666666666f)
										,m_rand.GetFloatSymmetry(3.1415926535897932384626433832795f*0.16666666666666666f)
										,m_rand.GetFloatSymmetry(3.1415926535897932384626433832795f*0.16666666666666666f));

									{
										float speed = 10.0f+m_rand.GetFloatSymmetry(5);
										ptcl.speed.x = ptcl.speed.x*speed;
										ptcl.speed.y = ptcl.speed.y*speed;
										ptcl.speed.z = ptcl.speed.z*speed;
									}

									{
										float ofs = m_rand.GetFloatSymmetry(0.25f);
										float scale_x = 5.0f+ofs;
										float scale_y = 5.0f+ofs;
										ptcl.scale_x = scale_x;
										ptcl.scale_y = scale_y;
									}

									// Bits 16 and 17 of this random value later choose the UV
									// mirroring.
									ptcl.unique = m_rand.GetUIntMax();
								}
							}
						}

						m_emit_frame += 5.0f;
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
		Color mycol = m_plug.real_color;

		m_update_color = true;
		Color color_add = new Color();
		{
			color_add.r = mycol.r*0.50293499f;
			color_add.g = mycol.g*0.50293499f;
			color_add.b = mycol.b*0.49119401f;
		}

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

			// This local count lets the slot loop stop once every live particle in the block has
			// been handled.
			int use_count = (int)block.use_count;

			for(
				int ptcl_pos = 16-1
				;ptcl_pos >= 0
				;ptcl_pos--
			){
				Ptcl ptcl = block.ptcls[ptcl_pos];	if( ptcl.frame == Ptcl.M_FRAME_MAX ){	continue;	}

				// For example, slot 3 of a block at idx_top 0 writes vertices 12 to 15.
				int vtx_pos = block.idx_top + (ptcl_pos<<2);

				float ptcl_ofs;
				float ptcl_frame;
				float ptcl_rate;

				if(is_update)
				{
					// A fresh particle (negative frame) uses its head start both as its age and as
					// this step's movement. A running particle ages by elapsed_frame.
					if( ptcl.frame >= 0.0f ){
						ptcl_ofs = elapsed_frame;

						ptcl.frame += elapsed_frame;
					}else{
						ptcl_ofs = -ptcl.frame;

						ptcl.frame = ptcl_ofs;
					}

					// An expired particle has its quad cleared and its slot freed. This keeps
					// use_count and m_active_num equal to the number of live slots.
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
							// tmp*(2-tmp) eases from 0 to 1, so vel runs from -0.04 at birth to 0
							// at death. For example, rate 0.5 gives tmp 0.75 and vel -0.01.
							// Because vel is negative, the particle moves against its speed
							// vector.
							tmp = tmp*-(tmp-2.0f);
							vel = -0.04F + 0.04F*tmp;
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

					// The size factor falls from 1 to 0.5 over the first tenth of life and then
					// rises back to 1. For example, rate 0.55 maps to 0.5 and gives 0.75.
					if(rate < 0.1f) {
						rate *= 10.0f;

						scale_x = 1.0f+(-0.5f)*rate;
						scale_y = 1.0f+(-0.5f*rate);
					}else{
						rate = (rate-0.1f)*1.1111111111111111111111111111111f;

						scale_x = 0.5f+0.5f*rate;
						scale_y = 0.5f+0.5f*rate;
					}
				}
				scale.x =ptcl.scale_x*scale_x;
				scale.y =ptcl.scale_y*scale_y;

				float idx_alpha;
				{
					float rate = ptcl_rate;

					// Alpha rises to 1 over the first fifth of life and then falls linearly to 0.
					// For example, rate 0.6 gives 1-0.4*1.25 = 0.5.
					if(rate < 0.2f){
						rate *= 5.0f;
						idx_alpha = rate;
					}else{
						rate = (rate-0.2f)*1.25f;
						idx_alpha = 1.0f-rate;
					}
				}
				color_add.a = mycol.a*idx_alpha;

				// Each random bit swaps a pair of UV corners, mirroring the quad horizontally or
				// vertically.
				if((ptcl.unique & (1<<16)) == 0){
					uv0.x = uv_one.x;
					    uv1.x = uv_zero.x;
				}else{
					uv0.x = uv_zero.x;
					    uv1.x = uv_one.x;
				}
				if((ptcl.unique & (1<<17)) == 0){
					uv0.y = uv_one.y;
					    uv1.y = uv_zero.y;
				}else{
					uv0.y = uv_zero.y;
					    uv1.y = uv_one.y;
				}

				{
					if(use_plug_matrix){
						org.x = ptcl.pos.x*plug_scale.x;
						org.y = ptcl.pos.y*plug_scale.y;
						org.z = ptcl.pos.z*plug_scale.z;
					}else{
						org = ptcl.pos;
					}

					// Rotating into the plugin frame and adding plug_pos is undone further down,
					// so the vertices stay relative to plug_pos.
					plug_rmat.GetRotate(out org,ref org);
					org.x += plug_pos.x;
					org.y += plug_pos.y;
					org.z += plug_pos.z;

					{
						float frame = ptcl.frame;
						// The rise 0.005*frame*(frame+1)/2 is added after the rotation, so it does
						// not turn with the plugin. For example, frame 20 gives 210*0.005 = 1.05.
						float gravity = frame*0.5f*(frame+1);
						org.y += gravity*0.005f;
					}

					Rot2VecBB(out x,out y, ref build_rot);

					org.x -= plug_pos.x;
					org.y -= plug_pos.y;
					org.z -= plug_pos.z;

					// Scales the quad edge vectors by the particle's animated size times the
					// plugin scale.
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
					SetVtxColor( MY_colors, vtx_pos, ref color_add );
				}else{
					SetVtxAlpha( MY_colors, vtx_pos, ref color_add );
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
		/// <summary>
		/// A slot whose frame equals this value is free; any other value means the slot is live.
		/// </summary>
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
		/// Every slot starts free, because frame defaults to M_FRAME_MAX, and none of them is ever
		/// null for the search.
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
