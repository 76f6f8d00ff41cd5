/*
 * Runs a pool of up to 64 particles drawn as billboards with a fixed random rotation. Proc emits
 * bursts of 4 every 2 frames while the plug is enabled and CanEmit allows it, then calls Update.
 * Update ages and frees particles and writes one quad each from its rotation, size and the plug's
 * transform. The blocks, search cursor and live counts are shared between emission and update as
 * in the sibling emitter.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_btl_crumble02_km05_a02p0 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// One pooled particle; frame at float.MaxValue marks a free slot.
		/// </summary>
		class Ptcl
		{
			public float frame=float.MaxValue;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			public float life;
			public UnityEngine.Vector3 speed;
			public UnityEngine.Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public UnityEngine.Vector3 fv0;
			public UnityEngine.Vector3 fv1;
		}

		class Block
		{
			public int use_count;
			public int idx_top;
			public eel.EeL_btl_crumble02_km05_a02p0.Ptcl[] ptcls=new eel.EeL_btl_crumble02_km05_a02p0.Ptcl[16];

			public Block(int idx)
			{
				idx_top=idx;
				for(int i=0;i<16;i++)
				{
					ptcls[i]=new eel.EeL_btl_crumble02_km05_a02p0.Ptcl();
				}
			}
		}

		/// <summary>
		/// Four blocks of 16 give 64 slots, matching the 16*4 quads passed to InitMesh.
		/// </summary>
		eel.EeL_btl_crumble02_km05_a02p0.Block[] m_blocks = new eel.EeL_btl_crumble02_km05_a02p0.Block[4];

		public EeL_btl_crumble02_km05_a02p0() : base(0)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num=60;

			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[4]
			{
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
			};
			// Starting vertex color is the same grey-scaled plug color that Update writes.
			InitMesh(16*4,new UnityEngine.Color(0.502935f,0.502935f,0.502935f,1)*m_plug.real_color,uvs);

			for(int i=0;i<4;i++)
			{
				m_blocks[i]=new eel.EeL_btl_crumble02_km05_a02p0.Block(i*16*4);
			}
		}

		public override void Update(UnityEngine.Camera camera,float elapsed_frame)
		{
			Proc(elapsed_frame,m_fx.GetCurFrame(),true);

			m_mesh.vertices=m_verts;
			m_mesh.uv=m_uvs;
		}

		void Proc(float elapsed_frame,float cur_frame,bool enable_skip)
		{
			bool enable=m_plug.IsEnable(cur_frame);
			/*
			 * エミッター処理
			 */
			if(enable&&CanEmit())
			{
				//残りエミット時間
				m_emit_frame-=elapsed_frame;
				if(m_emit_frame<=0)
				{
					UnityEngine.Vector3 parent_pos=m_plug.transform.position;
					UnityEngine.Quaternion parent_rot=m_plug.transform.rotation;
					rhyme.rymMatrix3x3 _mat;
					_mat=new rhyme.rymMatrix3x3();
					//Rotate作成
					_mat.FromQuaternion(ref parent_rot);

					//Scale
					UnityEngine.Vector3 parent_scale=m_plug.transform.lossyScale;
					// A near-unit scale is flagged in parent_scale.x so the drift and gravity
					// vectors are left unscaled.
					if(
						UnityEngine.Mathf.Abs(1-parent_scale.x)<0.000001f&&
						UnityEngine.Mathf.Abs(1-parent_scale.y)<0.000001f&&
						UnityEngine.Mathf.Abs(1-parent_scale.z)<0.000001f)
					{
						parent_scale.x=float.MaxValue;
					}

					// Each pass emits up to 4 particles and moves the next burst 2 frames later,
					// so a late countdown can produce several bursts in one call.
					while(m_emit_frame<=0)
					{
						int emit_num=4;
						float emit_cur_frame=-m_emit_frame;
						for(;emit_num>0;emit_num--)
						{
							float life=45+m_rand.GetFloatSymmetry(15);

							// Particles whose life is shorter than the burst's lateness are
							// skipped.
							if(emit_cur_frame>life)
							{
								continue;
							}

							/*
							 * 空きブロックを探す
							 */
							eel.EeL_btl_crumble02_km05_a02p0.Ptcl ptcl=null;
							int ii=m_find_x;
							int __i=m_find_y;
							// The scan checks up to 64 slots from the cursor, wrapping after block
							// 3. On exit the cursor sits at slot 0 of the block after the last one
							// visited.
							for(int find_count=16*4;find_count>0;)
							{
								var block=m_blocks[__i];

								for(;ii<16;ii++,find_count--)
								{
									if(block.ptcls[ii].frame==float.MaxValue)
									{
										ptcl=block.ptcls[ii];

										block.use_count++;
										m_active_num++;

										m_find_x=ii+1;
										m_find_y=__i;

										find_count=0;
										break;
									}
								}

								ii=0;

								__i++;
								if(__i>=4)
								{
									__i=0;
								}
							}

							m_find_x=ii;
							m_find_y=__i;

							if(ptcl==null)
							{
								continue;
							}


							/*
							 * 生成
							 */

							ptcl.life=life;
							// The negative age carries the lateness, which Update's first pass
							// turns into that step's elapsed time.
							ptcl.frame=-emit_cur_frame;
							ptcl.init_pos=parent_pos;

							_mat.GetRotate(out ptcl.fv0,0,0.04f,-0.04f);
							if(parent_scale.x!=float.MaxValue)
							{
								ptcl.fv0.x*=parent_scale.x;
								ptcl.fv0.y*=parent_scale.y;
								ptcl.fv0.z*=parent_scale.z;
							}

							// fv1 is the per-frame downward pull, rotated into the plug's frame,
							// unlike a pull on world y alone.
							_mat.GetRotate(out ptcl.fv1,
								0,
								-0.002f,
								0);
							if(parent_scale.x!=float.MaxValue)
							{
								ptcl.fv1.x*=parent_scale.x;
								ptcl.fv1.y*=parent_scale.y;
								ptcl.fv1.z*=parent_scale.z;
							}

							ptcl.pos.x=m_rand.GetFloatSymmetry(2);
							ptcl.pos.y=m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.z=0;

							float some=m_rand.GetFloatSymmetry(6.283185f);
							// The random angle fixes the billboard's rotation for the whole life;
							// Update passes it to Rot2VecBB.
							rhyme.rymUtil.QuaternionZXY(out ptcl.rot,
								some,0,0);

							ptcl.speed=ptcl.pos;
							ptcl.speed.Normalize();
							rhyme.rymUtil.RotateZXY(ref ptcl.speed,
								m_rand.GetFloatSymmetry(0.523599f),
								m_rand.GetFloatSymmetry(0.523599f),
								m_rand.GetFloatSymmetry(0.523599f));

							// Width and height are picked independently around 0.2, so quads are
							// not square.
							float rand0=(0.2f+m_rand.GetFloatSymmetry(0.125f));
							float rand1=(0.2f+m_rand.GetFloatSymmetry(0.125f));

							ptcl.scale_x=rand0;
							ptcl.scale_y=rand1;
							ptcl.unique=m_rand.GetUIntMax();

						}

						m_emit_frame+=2;
					}
				}
			}

			/*
			 * Update処理
			 */
			Update(elapsed_frame);
		}

		/// <summary>
		/// Ages, moves and frees particles, and rebuilds each live quad from the plug transform
		/// given by GetTRS.
		/// </summary>
		void Update(float elapsed_frame)
		{
			UnityEngine.Vector3 parent_pos;
			UnityEngine.Quaternion parent_rot;
			UnityEngine.Vector3 parent_scale;
			rhyme.rymMatrix3x3 parent_mat;
			UnityEngine.Vector3 _pos;
			UnityEngine.Vector3 _vec0;
			UnityEngine.Vector3 _vec1;
			var is_parent_scale=GetTRS(
				out parent_pos,
				out parent_rot,
				out parent_scale,
				out parent_mat,
				out _pos,
				out _vec0,
				out _vec1
			);

			bool signed_elapsed=elapsed_frame>0;

			UnityEngine.Vector2 UV_0=new UnityEngine.Vector2(0,0);
			UnityEngine.Vector2 UV_1=new UnityEngine.Vector2(1,1);
			UnityEngine.Vector2 UV0=new UnityEngine.Vector2();
			UnityEngine.Vector2 UV1=new UnityEngine.Vector2();

			// The color is fixed for every particle: plug RGB times 0.502935, with the plug's
			// alpha.
			UnityEngine.Color color=new UnityEngine.Color(m_plug.real_color.r*0.502935f,m_plug.real_color.g*0.502935f,m_plug.real_color.b*0.502935f,m_plug.real_color.a);
			UnityEngine.Color _color=color;

			// Vertex colors are rewritten only when the plug or this emitter requests it.
			bool update_color=m_plug.update_color||m_update_color;
		
			UnityEngine.Quaternion rot;
			UnityEngine.Vector3 scl=new UnityEngine.Vector3(1,1,1);
			UnityEngine.Vector2[] _uvs=m_uvs;
			UnityEngine.Color[] _colors=m_colors;
			foreach(var block in m_blocks)
			{
				if(block==null)
				{
					break;
				}

				if(block.use_count<=0)
				{
					continue;
				}

				// cc lets the scan stop once every live particle in the block is handled.
				int cc=block.use_count;
				for(var ptcl_num=16-1;ptcl_num>=0;ptcl_num--)
				{
					var p=block.ptcls[ptcl_num];
					if(p.frame==float.MaxValue)
					{
						continue;
					}

					int index=block.idx_top+(ptcl_num<<2);

					/*
					 * 時間作成
					 */
					float _elapsed_frame;
					float emit_rate;
					if(signed_elapsed)
					{
						if(p.frame>=0)
						{
							_elapsed_frame=elapsed_frame;
							p.frame+=_elapsed_frame;
						}
						else
						{
							// On its first pass a particle's negative age becomes both its step
							// and its new age.
							_elapsed_frame=-p.frame;
							p.frame=_elapsed_frame;
						}

						// Expired particles have their quad cleared and their slot returned to the
						// pool.
						if(p.frame>p.life)
						{
							ClearVtx(index);

							p.frame=float.MaxValue;
							block.use_count--;
							m_active_num--;
							if(--cc==0)
							{
								break;
							}
							continue;
						}

						float emit_cur_frame=p.frame;
						emit_rate=emit_cur_frame/p.life;

						// Local movement uses 0.04 of the step.
						_elapsed_frame*=0.04f;

						/*
						 * 移動処理
						 */
						p.pos.x+=p.speed.x*_elapsed_frame;
						p.pos.y+=p.speed.y*_elapsed_frame;
						p.pos.z+=p.speed.z*_elapsed_frame;
					}
					else
					{
						float emit_cur_frame=p.frame;
						emit_rate=emit_cur_frame/p.life;
					}
					rot=p.rot;

					/*
					 * サイズ作成処理
					 */
					float vx;
					float vy;
					{
						// Size falls with the square of the life fraction. At rate 0.5 both
						// factors are 0.8; at the end of life they reach 0.2.
						float f=emit_rate*emit_rate;

						vx=1+-0.8f*f;
						vy=1+-0.8f*f;

						scl.x=p.scale_x*vx;
						scl.y=p.scale_y*vy;
					}

					/*
					 * UV作成処理
					 */
					if((p.unique&0x00010000)==0)
					{
						UV0.x=UV_1.x;
						UV1.x=UV_0.x;
					}
					else
					{
						UV0.x=UV_0.x;
						UV1.x=UV_1.x;
					}
					if((p.unique&0x00020000)==0)
					{
						UV0.y=UV_1.y;
						UV1.y=UV_0.y;
					}
					else
					{
						UV0.y=UV_0.y;
						UV1.y=UV_1.y;
					}

					/*
					 * 頂点作成処理
					 */
					if(is_parent_scale)
					{
						_pos.x=p.pos.x*parent_scale.x;
						_pos.y=p.pos.y*parent_scale.y;
						_pos.z=p.pos.z*parent_scale.z;
					}
					else
					{
						_pos=p.pos;
					}
					// The offset is scaled if GetTRS reports a scale, rotated by the plug, then
					// placed at the plug's position.
					parent_mat.GetRotate(out _pos,ref _pos);

					_pos.x+=parent_pos.x;
					_pos.y+=parent_pos.y;
					_pos.z+=parent_pos.z;

					float f0=p.frame;
					_pos.x+=f0*p.fv0.x;
					_pos.y+=f0*p.fv0.y;
					_pos.z+=f0*p.fv0.z;

					float f1=p.frame;
					// Gravity accumulates as age*(age+1)/2 steps of fv1: at age 20, 210 times fv1.
					float f2=f1*0.5f*(f1+1);
					_pos.x+=f2*p.fv1.x;
					_pos.y+=f2*p.fv1.y;
					_pos.z+=f2*p.fv1.z;

					// The quad's axes come from the particle's own rotation, not from its motion.
					Rot2VecBB(out _vec0,out _vec1,ref rot);

					// Positions go to SetVtxPos relative to the plug's position.
					_pos.x-=parent_pos.x;
					_pos.y-=parent_pos.y;
					_pos.z-=parent_pos.z;

					{
						// The particle size and plug scale set the lengths of the two quad axes.
						float a0=scl.x*parent_scale.x;
						float a1=scl.y*parent_scale.y;
						_vec0.x*=a0;
						_vec0.y*=a0;
						_vec0.z*=a0;
						_vec1.x*=a1;
						_vec1.y*=a1;
						_vec1.z*=a1;
					}

					SetVtxPos(index,ref _pos,ref _vec0,ref _vec1);
					SetVtxUV(_uvs,index,ref UV0,ref UV1);
					if(update_color)
					{
						SetVtxColor(_colors,index,ref _color);
					}

					// After the last live particle in the block, the rest of its slots are not
					// scanned.
					if(--cc==0)
					{
						break;
					}
				}
			}
		}
	}
}
