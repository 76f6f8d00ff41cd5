/*
 * Drives a swaying particle effect. update_local starts particles from a countdown, and
 * proc_update ages them, frees expired slots and writes each live particle as a quad into the
 * shared vertex, UV and color arrays; Update then copies them to the mesh. Every 25 frames up to
 * two particles are placed at a random offset, each with a sway vector taken from the plugin's
 * rotation and scale. The particles do not travel: each one swings along its sway vector by a sine
 * of its age and fades in and then out.
 */
namespace eel
{

using UnityEngine;

/// <summary>
/// EL_raid_bustling_01p2
/// </summary>
class EeL_raid_bustling_01p2 : rhyme.rymFXParticle2Base
{
	/// <summary>
	/// There is only one block of sixteen slots, so find_y always wraps back to 0.
	/// </summary>
	Block[] m_blocks = new Block[1];

	public EeL_raid_bustling_01p2()
		:base(2)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num = 3;

		Vector2[] uvs = new Vector2[4]{
			new Vector2(0, 0),
			new Vector2(0, 0),
			new Vector2(0, 0),
			new Vector2(0, 0)
		};

		InitMesh(16, new Color(0.50293499f,0.50293499f,0.49119401f,1.0f)*m_plug.real_color, uvs );

		for(int i=0;i<1;i++){
			// Four vertices per slot times sixteen slots gives 64 vertices per block.
			m_blocks[i] = new Block(i*64);
		}
	}

	public override void Update( Camera camera, float elapsed_frame )
	{
		// Vertices and UVs are filled first and only then copied to the mesh.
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

					rhyme.rymMatrix3x3 rmat = new rhyme.rymMatrix3x3();
					{
						Quaternion rot = m_plug.transform.rotation;
						rmat.FromQuaternion( ref rot );
					}

					// If the scale is 1 on all three axes, x is set to float.MaxValue, which tells
					// the code below to skip scaling the sway vector.
					Vector3 lossy_scale = m_plug.transform.lossyScale;

					if(	Mathf.Abs(1-lossy_scale.x)<0.000001f
					   &	Mathf.Abs(1-lossy_scale.y)<0.000001f
					   &	Mathf.Abs(1-lossy_scale.z)<0.000001f
					) {
						lossy_scale.x = float.MaxValue;
					}

					// For example, with elapsed_frame 30 and the countdown at 0, one batch runs at
					// -30 and the countdown ends at -5, so another batch runs and the countdown
					// ends at 20.
					while(m_emit_frame <= 0.0f){
						float cur_step = plugin_step;
						float cur_step_rate = cur_step/m_plug.frame_num;

						int vertex_num = 2;
						// How many frames late this batch is, given to the particle as a head
						// start.
						float local_frame = -m_emit_frame;

						for(;vertex_num > 0;vertex_num--){
							float imp_frame = 50+m_rand.GetFloatSymmetry(10);
							// A particle that would already be past its 50 ± 10 frame life is not
							// spawned.
							if( local_frame <= imp_frame )
							{
								Ptcl ptcl = null;

								int find_x = m_find_x;
								int find_y = m_find_y;
								int count = 16;
								// Searches for a free slot starting at the saved cursor. If the
								// pool is full, ptcl stays null and the particle is dropped.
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
									// A negative frame marks a fresh particle; proc_update turns
									// it into an age of local_frame.
									ptcl.frame = -local_frame;
									ptcl.init_pos = init_pos;

									// Rotates the offset (0.04, 0.05, 0) by the plugin rotation.
									// The result is the sway amplitude used in proc_update.
									rmat.GetRotate(
										out ptcl.fv0
										,0.04f
										,0.05f
										,0
									);
									if(lossy_scale.x != float.MaxValue){
										ptcl.fv0.x *= lossy_scale.x;
										ptcl.fv0.y *= lossy_scale.y;
										ptcl.fv0.z *= lossy_scale.z;
									}

									ptcl.pos.x = m_rand.GetFloatSymmetry(0.5f);
									ptcl.pos.y = 0;
									// Particles are spread ±0.5 on x and ±5 on z.
									ptcl.pos.z = m_rand.GetFloatSymmetry(5);

									{
										float ofs = m_rand.GetFloatSymmetry(0.25f);
										float scale_x = 3.0f+ofs;
										float scale_y = 1.5f+ofs;
										ptcl.scale_x = scale_x;
										ptcl.scale_y = scale_y;
									}

									// Bit 16 later decides whether the quad is mirrored
									// horizontally.
									ptcl.unique = m_rand.GetUIntMax();
								}
							}
						}

						m_emit_frame += 25.0f;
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

		Vector3 build_rot0 = new Vector3(1,0,0);
		Vector3 build_rot1 = new Vector3(0,1,0);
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

			// The live count lets the slot loop stop once every live particle has been handled.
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
					// A fresh particle (negative frame) takes its head start as its age; a running
					// one ages by elapsed_frame.
					if( ptcl.frame >= 0.0f ){
						ptcl_ofs = elapsed_frame;

						ptcl.frame += elapsed_frame;
					}else{
						ptcl_ofs = -ptcl.frame;

						ptcl.frame = ptcl_ofs;
					}

					// Expired particles have their quad cleared and are returned to the pool, with
					// both counters decremented.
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
				}else{
					ptcl_frame = ptcl.frame;
					ptcl_rate = ptcl_frame/ptcl.life;
				}

				// Each quad starts from the unit x and y axes, which Rot2Vec turns below with the
				// plugin rotation.
				x = build_rot0;
				y = build_rot1;
				scale.x = ptcl.scale_x;
				scale.y = ptcl.scale_y;

				float idx_alpha;
				{
					float rate = ptcl_rate;

					// Alpha rises over the first 80% of life and falls to 0 over the last 20%. For
					// example, rate 0.9 gives 1-0.1*5 = 0.5.
					if(rate < 0.8f){
						rate *= 1.25f;
						idx_alpha = rate;
					}else{
						rate = (rate-0.8f)*5.0f;
						idx_alpha = 1.0f-rate;
					}
				}
				color_add.a = mycol.a*idx_alpha;

				if((ptcl.unique & (1<<16)) == 0){
					uv0.x = uv_one.x;
					    uv1.x = uv_zero.x;
				}else{
					uv0.x = uv_zero.x;
					    uv1.x = uv_one.x;
				}
				// The V coordinates are never mirrored; only U depends on the random bit.
				uv0.y = uv_zero.y;
				    uv1.y = uv_one.y;

				{
					if(use_plug_matrix){
						org.x = ptcl.pos.x*plug_scale.x;
						org.y = ptcl.pos.y*plug_scale.y;
						org.z = ptcl.pos.z*plug_scale.z;
					}else{
						org = ptcl.pos;
					}

					// The plugin offset is added and then removed, so the vertices end up relative
					// to plug_pos while the sway is applied in between.
					plug_rmat.GetRotate(out org,ref org);
					Rot2Vec( ref x,ref y, ref plug_rmat );
					org.x += plug_pos.x;
					org.y += plug_pos.y;
					org.z += plug_pos.z;

					{
						float frame = ptcl.frame;
						{
							// The sine of frame*π/9 repeats every 18 frames. For example, at frame
							// 4.5 it is 1, which gives the full fv0 offset.
							float Sin = rhyme.rymSinCos.Sin(frame*0.34906585039886593384148229309237f);
							org.x += Sin*ptcl.fv0.x;
							org.y += Sin*ptcl.fv0.y;
							org.z += Sin*ptcl.fv0.z;
						}
					}

					org.x -= plug_pos.x;
					org.y -= plug_pos.y;
					org.z -= plug_pos.z;

					// The quad edges scale with the particle's fixed size times the plugin scale;
					// the size does not change over the particle's life.
					float scale_x = scale.x*plug_scale.x;
					float scale_y = scale.y*plug_scale.y;
					x.x = x.x*scale_x;
					x.y = x.y*scale_x;
					x.z = x.z*scale_x;
					y.x = y.x*scale_y;
					y.y = y.y*scale_y;
					y.z = y.z*scale_y;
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
		public const float M_FRAME_MAX = float.MaxValue;

		// position
		public Vector3	pos;

		public Vector3	init_pos;

		// life
		public float	life;

		// scale
		public float	scale_x;
		public float	scale_y;

		// frame
		public float	frame = M_FRAME_MAX;

		// unique
		public uint		unique;

		// sin
		public Vector3 	fv0;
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

		public Block( int idx )
		{
			idx_top = idx;

			for( int n=0; n < 16; ++n )
			{
				// Every slot starts free, so the slot search never meets null.
				ptcls[n] = new Ptcl();
			}
		}
	}

}

}
