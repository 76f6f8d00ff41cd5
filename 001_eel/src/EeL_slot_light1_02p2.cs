/*
 * Keeps a pool of sixteen quad particles: Update refreshes child samples, then E emits on a
 * 20-frame period while the plug is enabled and hands off to P, which advances each live
 * particle's age, sets its quad size, color and alpha, feeds its children and frees it after 20
 * frames; the mesh then receives the vertex array. Free slots hold float.MaxValue in frame, which
 * both the spawn search and the update loop test.
 */
namespace eel
{
	using rhyme;
	using UnityEngine;
	class EeL_slot_light1_02p2 : rymFXParticle2Base
	{
		class Ptcl
		{
			public Vector3 pos;
			
			public Vector3 init_pos;
			
			public Quaternion rot = default(Quaternion);
			public float w0;
			
			public float w1;
			
			public float w2;
			
			/// <summary>
			/// A negative frame means the particle was spawned within the current step that many
			/// frames ago.
			/// </summary>
			public float frame = float.MaxValue;
			public rymFXObjectBase[] child_objects = new rymFXObjectBase[ 1 ];
		}

		/// <summary>
		/// Each slot maps to four vertices starting at idx_top + 4·index, so one block spans 64.
		/// </summary>
		class Block
		{
			public int use_count ;
			
			public int idx_top ;
			
			public Ptcl[] ptcls = new Ptcl[ 16 ];

			public Block( int idx )
			{
				this.idx_top = idx;
				for( int i = 0; i < 16; i++ )
				{
					this.ptcls[i] = new Ptcl();
				}
			}
		}
		Block[] m_blocks = new Block[ 1 ];

		public EeL_slot_light1_02p2(object[] child_objects)
			:
			 base(2)
		{
			this.P2ChildObject_Script_InitChildSamples( child_objects );
			this.P2ChildObject_Script_InitChildSamples(this);
		}

		public override void  Init()
		{
			this.m_max_ptcl_num = 1u;
			Vector2[] uvs = new Vector2[]{new Vector2( 0, 0 ), new Vector2( 1, 0 ), new Vector2( 0, 1 ), new Vector2( 1, 1 ) };
			this.InitMesh( 16, new Color( 1, 1, 1, 1 ) * this.m_plug.real_color, uvs );
			for( int i = 0; i < 1; i++ )
			{
				// With a single block idx_top is 0; the 64 stride matches sixteen quads of four
				// vertices.
				this.m_blocks[i] = new Block( i * 64 );
			}
			this.InitSamples();
		}

		public override void  Update(Camera camera, float elapsed_frame)
		{
			this.UpdateSamples();
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
		}

		void  E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float tt = cur_frame - this.m_plug.start;
			bool enable = this.m_plug.IsEnable(cur_frame);
			if( enable && this.CanEmit() )
			{
				// Each pass of the loop below stands for one emission time 20 frames apart, and
				// spwtm is how far behind the current time it lies. Example: m_emit_frame 10 with
				// elapsed 50 becomes -40; spwtm 40 is skipped, spwtm 20 spawns at age 20 and,
				// since 0 still counts as due, another spawns at age 0, leaving 20.
				this.m_emit_frame -= elapsed_frame;
				if( this.m_emit_frame <= 0 )
				{
					Vector3 pos = this.m_plug.transform.position;

					for (; this.m_emit_frame <= 0; this.m_emit_frame += 20f)
					{
						float at = tt % this.m_plug.frame_num;
						float at0x = at / this.m_plug.frame_num;
						float spwtm = - this.m_emit_frame;
						if( spwtm <= 20.0f ) {
							// spawn
							Ptcl ptcl = null;
							int find_x = this.m_find_x;
							int find_y = this.m_find_y;
							// If the pool has no free slot, ptcl stays null and this emission
							// produces nothing.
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
							// The negated age tells P to take spwtm as the age on the first pass
							// rather than add elapsed_frame.
							ptcl.frame = -spwtm;
							ptcl.init_pos = pos;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
							float r;
							r = this.m_rand.GetFloatSymmetry(6.283185f);
							rymUtil.QuaternionZXY(out ptcl.rot, r, 0, 0);
							// Color weights: 0.502935 times one minus a GetFloat(1) draw, one per
							// channel.
							ptcl.w0 = ( ( ( 0.502935f ) ) ) * ( 1f  - this.m_rand.GetFloat( 1f ) );
							ptcl.w1 = ( ( ( 0.502935f ) ) ) * ( 1f  - this.m_rand.GetFloat( 1f ) );
							ptcl.w2 = ( ( ( 0.502935f ) ) ) * ( 1f  - this.m_rand.GetFloat( 1f ) );
						}
					}
				}
			}
			this.P(elapsed_frame);
		}

		void P( float elapsed_frame )
		{
			Vector3 trans;
			Vector3 scale;
			Vector3 mesh_scale;
			Quaternion rot;
			rymMatrix3x3 rot_matrix;
			bool not_identity_matrix = this.GetTRS(out trans, out rot, out scale, out rot_matrix, out mesh_scale, out var dx, out var dy);
			bool fp = (elapsed_frame > 0);
			var csinfo = new P2ChildObject_Script_ChildProcInfo( elapsed_frame, this.m_child_samples );
			// Children get the same 20-frame life, keeping their progress aligned with this
			// particle's flp.
			csinfo.life = 20;
			csinfo.scale.z = 1f  * scale.z;
			rymFXParticle2Base.P2ChildObject_Script_Proc(this.m_child_objs, elapsed_frame);
			Color orig_color = this.m_plug.real_color; Color col;
			col = default(Color);
			this.m_update_color = true;
			Quaternion childrot;
			childrot = default(Quaternion);
			Vector3 one_curve = new Vector3( 1, 1, 1 );
			Vector2[] uv = this.m_uvs;
			Color[] c = this.m_colors;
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
							int vi = o.idx_top + ( i << 2 );
							float flp;
							float f;
							float ppwtm;
							bool disp;
							// A zero or negative elapsed_frame leaves ages unchanged and simply
							// redraws.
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
								// An age over 20 ends the particle: age is clamped, drawing is
								// skipped, and children get a last update at flp 1 before the slot
								// is freed.
								if (ptcl.frame > 20)
								{
									ppwtm -= ptcl.frame - 20f ;
									ptcl.frame = 20;
									disp = false;
									f = 20f;
									flp = 1.0f;
								}
								else
								{
									disp = true;
									f = ptcl.frame;
									flp = f * ( 1f / 20f );
								}
							}
							else
							{
								disp = true;
								f = ptcl.frame;
								flp = f * ( 1f / 20f );
							}
							childrot = ptcl.rot;
							float scale2;
							float scale1;
							{
								float fv = flp;
								// Both axes scale by 1 + 1.5·flp² on a 125-unit base, reaching 245
								// at flp 0.8 and 312.5 at flp 1.
								fv *= fv;
								scale2 = (1f  + 1.5f  * fv);
								scale1 = (1f  + 1.5f  * fv);
								one_curve.x = 125f  * scale1;
								one_curve.y = 125f  * scale2;
							}
							csinfo.scale.x = scale1 * scale.x;
							csinfo.scale.y = scale2 * scale.y;
							float no12;
							float no10;
							float no11;
							no10 = ptcl.w0;
							no11 = ptcl.w1;
							no12 = ptcl.w2;
							col.r = orig_color.r * no10;
							col.g = orig_color.g * no11;
							col.b = orig_color.b * no12;
							{
								float alpha;
								float fv;
								fv = flp;
								// Piecewise alpha: quadratic fade-in to 1 at 30% of life, full
								// until 70%, then 1 - g(2 - g) with g = (flp - 0.7)/0.3. At flp
								// 0.1 alpha is about 0.111; at flp 0.85 it is 0.25.
								if( fv < (30f  / 100) )
								{
									fv *= (100f  / 30);
									fv *= fv;
									alpha = fv;
								}
								else if( fv < (70f  / 100) )
								{
									fv = (fv - (30f  / 100)) * (10f  / 4);
									alpha = 1f ;
								}
								else
								{
									fv = (fv - (70f  / 100)) * (100f  / 30);
									fv = -fv * (fv - 2f );
									alpha = 1f  - fv;
								}
								col.a = orig_color.a * alpha;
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
							rymUtil.QuaternionMul(ref childrot, ref rot);
							mesh_scale.x += trans.x;
							mesh_scale.y += trans.y;
							mesh_scale.z += trans.z;
							this.Rot2Vec(out dx, out dy, ref childrot);
							// csinfo gets the world position; trans is then subtracted so the quad
							// is written relative to it.
							csinfo.pos = mesh_scale;
							mesh_scale.x -= trans.x;
							mesh_scale.y -= trans.y;
							mesh_scale.z -= trans.z;
							// Edge vectors from the combined rotation are stretched by the quad
							// size times the transform scale.
							float vx = one_curve.x * scale.x;
							float vy = one_curve.y * scale.y;
							dx.x *= vx;
							dx.y *= vx;
							dx.z *= vx;
							dy.x *= vy;
							dy.y *= vy;
							dy.z *= vy;
							if (disp)
							{
								this.SetVtxPos(vi, ref mesh_scale, ref dx, ref dy);
								rymFXParticle2Base.SetVtxColor(c, vi, ref col);
							}
							csinfo.rot = childrot;
							csinfo.color = col;
							rymFXParticle2Base.P2ChildObject_Script_Proc(ref csinfo, ptcl.child_objects, flp);
							// Retire the slot: clear its quad, free its children and restore the
							// free marker while lowering both counts.
							if (!disp )
							{
								this.ClearVtx( vi );
								this.FreeChild(ptcl.child_objects);
								ptcl.frame = float.MaxValue;
								o.use_count--;
								this.m_active_num--;
							}
							if( (--cnt) == 0 )
								break;
						}
					}
				}
			}
		}

		public override void  Draw(Camera camera)
		{
			base.Draw( camera );
			// Samples are drawn after this emitter's own mesh.
			this.DrawSamples();
		}
	}
}
