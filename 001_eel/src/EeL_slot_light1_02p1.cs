/*
 * Runs a child emitter that CI copies into new instances: Update calls E, which spawns on a
 * 20-frame period until the current frame passes the child plug's end and stashes the elapsed
 * time, and CA later ages the particles and writes fixed 65-unit quads into the sample object's
 * shared vertex and color arrays. Instances append one after another, since CA starts at and
 * advances the sample's m_child_pi. Particles live 20 frames and are dropped without a final draw.
 */
namespace eel
{
	using rhyme;
	using UnityEngine;
	class EeL_slot_light1_02p1 : rymFXParticle2Base
	{
		class Ptcl
		{
			public Vector3 pos;
			
			public Vector3 init_pos;
			public float frame = float.MaxValue;
		}

		class Block
		{
			public int use_count ;
			
			public Ptcl[] ptcls = new Ptcl[ 16 ];

			public Block()
			{
				for( int i = 0; i < 16; i++ )
				{
					this.ptcls[i] = new Ptcl();
				}
			}
		}
		Block[] m_blocks;

		public EeL_slot_light1_02p1()
			:
			 base(1)
		{
		}
		
		/// <summary>
		/// Allocates the sample mesh from num instances times one particle each, tinted by the root
		/// plug's real color.
		/// </summary>
		public override void  CSI( int num )
		{
			this.m_max_ptcl_num = 1u;
			Vector2[] uvs = new Vector2[]{new Vector2( 0, 0 ), new Vector2( 1, 0 ), new Vector2( 0, 1 ), new Vector2( 1, 1 ) };
			this.InitMesh( num * 1, new Color( 1, 1, 1, 1 ) * ((rymFXObject)this.m_p2child_work.root).m_plug.real_color, uvs );
		}

		public override void  Init()
		{
			this.m_blocks = new Block[ 1 ];
			for( int i = 0; i < 1; i++ )
			{
				this.m_blocks[i] = new Block();
			}
		}

		public override void  Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx_cur_frame, true);
		}

		void  E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float tt = cur_frame ;
			// There is no start offset here, so tt is simply cur_frame and emission only checks
			// against the child plug's end.
			bool enable = cur_frame <= this.m_p2child_plug.end;
			if( enable && this.CanEmit() )
			{
				this.m_emit_frame -= elapsed_frame;
				if( this.m_emit_frame <= 0 )
				{
					Vector3 pos = this.m_p2child_plug.pos;

					for (; this.m_emit_frame <= 0; this.m_emit_frame += 20f)
					{
						float at = tt ;
						float at0x = at / this.m_p2child_plug.end;
						float spwtm = - this.m_emit_frame;
						if( spwtm <= 20.0f ) {
							// spawn
							Ptcl ptcl = null;
							int find_x = this.m_find_x;
							int find_y = this.m_find_y;
							for( int cnt = 16; cnt > 0; )
							{
								Block block = this.m_blocks[find_y];
								while( find_x < 16 )
								{
									if( block.ptcls[find_x].frame == float.MaxValue )
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										this.m_active_num++;
										this.m_find_x = find_x + 1;
										this.m_find_y = find_y;
										cnt = 0;
										break;
									}
									find_x++;
									cnt--;
								}
								find_x = 0;
								if( ( ++find_y ) >= 1 )
									find_y = 0;
							}
							this.m_find_x = find_x;
							this.m_find_y = find_y;
							if (ptcl == null)
								continue;
							ptcl.frame = -spwtm;
							ptcl.init_pos = pos;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
						}
					}
				}
			}
			// Saved for CA, which does the aging and drawing.
			this.m_elapsed_frame = elapsed_frame;
		}

		float m_elapsed_frame;

		public override void  CA()
		{
			float elapsed_frame = this.m_elapsed_frame;
			// Reset so a second CA without a new Update sees zero elapsed time and redraws without
			// aging.
			this.m_elapsed_frame = 0f ;
			Vector3 trans;
			Vector3 offset;
			Vector3 mesh_scale;
			Quaternion rot;
			rymMatrix3x3 rot_matrix;
			Vector3 scale;
			Vector3 odx;
			Vector3 ody;
			bool not_identity_matrix = this.GetTRS_C(out trans, out offset, out rot, out scale, out rot_matrix, out mesh_scale, out odx, out ody);
			bool fp = elapsed_frame > 0;
			Color col = this.m_p2child_plug.color; Color orig_color;
			orig_color = default(Color);
			this.m_update_color = true;
			orig_color.r = col.r;
			orig_color.g = col.g;
			orig_color.b = col.b;
			orig_color.a = col.a;
			// Quad edges are a fixed 65 units, scaled and rotated once here and shared by all
			// particles.
			Vector3 one_curve = new Vector3( 65f , 0, 0 );
			Vector3 one_curve2 = new Vector3( 0, 65f , 0 );
			one_curve *= scale.x;
			one_curve2 *= scale.y;
			rot_matrix.GetRotate(out one_curve, ref one_curve);
			rot_matrix.GetRotate(out one_curve2, ref one_curve2);
			odx = one_curve;
			ody = one_curve2;
			rymFXObject sa = this.m_p2child_work.sample;
			// Writing starts at the sample's current vertex index and advances four per particle;
			// the final index is stored back so the next instance appends after this one.
			int num_vtx = sa.m_child_pi;
			Vector2[] uv = sa.m_uvs;
			Color[] c = sa.m_colors;
			foreach (var o in this.m_blocks)
			{
				if (o == null)
					break;
				if (o.use_count > 0 )
				{
					int cnt = o.use_count;
					for( int i = 16-1; i >= 0; i-- )
					{
						Ptcl ptcl = o.ptcls[i];
						if( ptcl.frame != float.MaxValue )
						{
							float flp;
							float f;
							float ppwtm;
							if (fp)
							{
								if( ptcl.frame >= 0 )
								{
									ppwtm = elapsed_frame;
									ptcl.frame += ppwtm;
								}
								else
								{
									ppwtm = - ptcl.frame;
									ptcl.frame = ppwtm;
								}
								// Unlike the parent emitters, an expired particle is freed at once
								// and never drawn in its last step.
								if (ptcl.frame > 20)
								{
									ptcl.frame = float.MaxValue;
									o.use_count--;
									this.m_active_num--;
									if( (--cnt) == 0 )
										break;
									continue;
								}
								f = ptcl.frame;
								flp = f * ( 1f / 20f );
							}
							else
							{
								f = ptcl.frame;
								flp = f * ( 1f / 20f );
							}
							if( not_identity_matrix )
							{
								mesh_scale.x = ptcl.pos.x * scale.x;
								mesh_scale.y = ptcl.pos.y * scale.y;
								mesh_scale.z = ptcl.pos.z * scale.z;
							}
							else
							{
								mesh_scale = ptcl.pos;
							}
							rot_matrix.GetRotate(out mesh_scale, ref mesh_scale);
							mesh_scale.x += trans.x;
							mesh_scale.y += trans.y;
							mesh_scale.z += trans.z;
							// Position ends up relative to the offset from GetTRS_C rather than to
							// trans.
							mesh_scale.x -= offset.x;
							mesh_scale.y -= offset.y;
							mesh_scale.z -= offset.z;
							this.SetVtxPos_C( num_vtx, ref mesh_scale, ref odx, ref ody, ref uv, ref c );
							rymFXParticle2Base.SetVtxColor(c, num_vtx, ref orig_color);
							num_vtx += 4;
							if( (--cnt) == 0 )
								break;
						}
					}
				}
			}
			sa.m_child_pi = num_vtx;
		}

		public override rymFXObject  CI(float ptcl_life)
		{
			// Each call builds a fresh instance and lets the base set it up with the given life.
			return this.P2ChildObject_Script_Instantiate_Init( new EeL_slot_light1_02p1(), ptcl_life);
		}
	}
}
