/*
 * Runs a pool of up to 48 stretched billboard particles. Proc emits bursts of 8 particles every 2
 * frames while the plug is enabled and CanEmit allows it, then calls Update. Update ages each
 * particle, frees it once its age passes its life, and writes one camera-facing quad per live
 * particle. Each quad is stretched along the particle's direction of travel. The blocks of 16
 * slots carry a live count and a base vertex index. The emitter's search cursor (m_find_x,
 * m_find_y) and the counts m_active_num and use_count are shared by emission and update.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_btl_crumble02_km04_a05p5 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// One pooled particle. frame at float.MaxValue marks a free slot. prev_pos.x and
		/// move_dir.x at float.MaxValue mean that value has not been recorded yet.
		/// </summary>
		class Ptcl
		{
			public float frame=float.MaxValue;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			public float life;
			public UnityEngine.Vector3 speed;
			public uint unique;
			public UnityEngine.Vector3 prev_pos;
			public UnityEngine.Vector3 move_dir;
			public UnityEngine.Vector3 fv0;
		}

		/// <summary>
		/// A group of 16 particle slots. use_count is how many of them are live, and idx_top is the
		/// vertex index of the first slot's quad.
		/// </summary>
		class Block
		{
			public int use_count;
			public int idx_top;
			public eel.EeL_btl_crumble02_km04_a05p5.Ptcl[] ptcls = new eel.EeL_btl_crumble02_km04_a05p5.Ptcl[16];

			public Block(int idx)
			{
				idx_top=idx;
				for(int i=0;i<16;i++)
				{
					ptcls[i]=new eel.EeL_btl_crumble02_km04_a05p5.Ptcl();
				}
			}
		}

		/// <summary>
		/// Three blocks give 48 slots, matching the 16*3 quads passed to InitMesh.
		/// </summary>
		eel.EeL_btl_crumble02_km04_a05p5.Block[] m_blocks = new eel.EeL_btl_crumble02_km04_a05p5.Block[3];

		public EeL_btl_crumble02_km04_a05p5() : base(5)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num=40;

			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[4]
			{
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
			};
			// Quads start white times the plug color; Update overwrites red, green, blue and alpha
			// for each drawn particle.
			InitMesh(16*3,new UnityEngine.Color(1,1,1,1)*m_plug.real_color,uvs);

			for(int i=0;i<3;i++)
			{
				// Each particle owns four consecutive vertices, so block i starts at vertex i*64:
				// block 1 at 64, block 2 at 128.
				m_blocks[i]=new eel.EeL_btl_crumble02_km04_a05p5.Block(i*16*4);
			}
		}

		public override void Update(UnityEngine.Camera camera,float elapsed_frame)
		{
			// Emission and simulation happen first, so the vertex and UV arrays pushed to the mesh
			// already hold this frame's quads.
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
				// m_emit_frame is a countdown; once elapsed time drives it to zero or below, one
				// or more bursts are due.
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
					// A scale within 0.000001 of 1 on every axis is flagged by putting
					// float.MaxValue in parent_scale.x, and the emission code then leaves fv0
					// unscaled.
					if(
						UnityEngine.Mathf.Abs(1-parent_scale.x)<0.000001f&&
						UnityEngine.Mathf.Abs(1-parent_scale.y)<0.000001f&&
						UnityEngine.Mathf.Abs(1-parent_scale.z)<0.000001f)
					{
						parent_scale.x=float.MaxValue;
					}

					// Each pass is one burst of up to 8 particles, and each pass adds 2 frames to
					// the countdown. If the countdown is at -3, the first burst is 3 frames late,
					// the next is 1 frame late, and then the countdown is at 1 and the loop stops.
					while(m_emit_frame<=0)
					{
						int emit_num=8;
						float emit_cur_frame=-m_emit_frame;
						for(;emit_num>0;emit_num--)
						{
							float life=20+m_rand.GetFloatSymmetry(10);

							// A particle whose life is shorter than the burst's lateness would
							// already be dead, so it is skipped without taking a slot.
							if(emit_cur_frame>life)
							{
								continue;
							}

							/*
							 * 空きブロックを探す
							 */
							eel.EeL_btl_crumble02_km04_a05p5.Ptcl ptcl=null;
							// The search starts at the stored cursor and checks up to 48 slots,
							// wrapping from block 2 back to block 0. The first free slot is
							// claimed and counted in both use_count and m_active_num.
							int ii=m_find_x;
							int __i=m_find_y;
							for(int find_count=16*3;find_count>0;)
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
								if(__i>=3)
								{
									__i=0;
								}
							}

							// These lines run after the search loop, where ii has been reset to 0.
							// The cursor therefore ends at slot 0 of the block after the last one
							// visited, overriding the values set on a hit.
							m_find_x=ii;
							m_find_y=__i;

							// With every slot busy the particle is dropped, and the burst goes on
							// trying the rest.
							if(ptcl==null)
							{
								continue;
							}


							/*
							 * 生成
							 */

							ptcl.life=life;
							// A negative frame carries the burst's lateness; Update's first pass
							// for the particle uses it as that step's elapsed time.
							ptcl.frame=-emit_cur_frame;
							ptcl.init_pos=parent_pos;

							// fv0 is a fixed per-frame drift rotated into the plug's orientation;
							// Update multiplies it by the particle's age.
							_mat.GetRotate(out ptcl.fv0,0,0.05f,-0.05f);
							if(parent_scale.x!=float.MaxValue)
							{
								ptcl.fv0.x*=parent_scale.x;
								ptcl.fv0.y*=parent_scale.y;
								ptcl.fv0.z*=parent_scale.z;
							}

							ptcl.pos.x=m_rand.GetFloatSymmetry(1.75f);
							ptcl.pos.y=m_rand.GetFloatSymmetry(0.1f);
							ptcl.pos.z=0;

							// Speed points radially away from the spawn offset, then gets a random
							// tilt about all three axes.
							ptcl.speed=ptcl.pos;
							ptcl.speed.Normalize();
							rhyme.rymUtil.RotateZXY(ref ptcl.speed,
								m_rand.GetFloatSymmetry(0.523599f),
								m_rand.GetFloatSymmetry(0.523599f),
								m_rand.GetFloatSymmetry(0.523599f));

							// Bits 16 and 17 of this random value later choose horizontal and
							// vertical UV mirroring.
							ptcl.unique=m_rand.GetUIntMax();

							// These markers make Update record a first position, and later a first
							// direction, before the particle is drawn.
							ptcl.prev_pos.x=float.MaxValue;
							ptcl.move_dir.x=float.MaxValue;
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
		/// Advances every live particle, frees expired ones, and rebuilds their quads from the
		/// plug's current transform obtained through GetTRS.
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

			// A step that is not positive leaves ages and positions unchanged; only the life
			// fraction is recomputed for drawing.
			bool signed_elapsed=elapsed_frame>0;

			UnityEngine.Vector2 UV_0=new UnityEngine.Vector2(0,0);
			UnityEngine.Vector2 UV_1=new UnityEngine.Vector2(1,1);
			UnityEngine.Vector2 UV0=new UnityEngine.Vector2();
			UnityEngine.Vector2 UV1=new UnityEngine.Vector2();

			UnityEngine.Color color=m_plug.real_color;
			UnityEngine.Color _color=new UnityEngine.Color();
			m_update_color=true;
			_color.r=color.r;
			_color.a=color.a;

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

				// cc counts the live particles not yet visited in this block, so the scan stops
				// once the last one is handled.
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
							// A freshly emitted particle with frame -3 takes a step of 3 and ends
							// with age 3, whatever this call's elapsed time is.
							_elapsed_frame=-p.frame;
							p.frame=_elapsed_frame;
						}

						// Once its age passes its life, the particle's quad is cleared and its
						// slot goes back to the pool.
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

						// Local movement uses a tenth of the step.
						_elapsed_frame*=0.1f;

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

					/*
					 * サイズ作成処理
					 */
					float vx;
					float vy;
					{
						float f=emit_rate;

						// Size shrinks fast over the first quarter of life, then slowly. At life
						// fraction 0.5, f is 0.333, giving vx 0.06 and vy 0.6, so the scale is
						// (0.03, 0.3).
						if(f<0.25f)
						{
							f*=4;
							vx=1+-0.92f*f;
							vy=1+-0.2f*f;
						}
						else
						{
							f=(f-0.25f)*1.333333333f;
							vx=0.08f+-0.06f*f;
							vy=0.8f+-0.6f*f;
						}

						scl.x=0.5f*vx;
						scl.y=0.5f*vy;
					}


					/*
					 * 色作成処理
					 */
					{
						float f=emit_rate;
						// f = rate*(2-rate) eases from 0 to 1. At rate 0.5 f is 0.75, making the
						// green factor about 0.315 and the blue factor about 0.188.
						f*=-(f-2);
						float g=0.502935f+-0.250489f*f;
						float b=0.753425f+-0.753425f*f;

						_color.g=color.g*g;
						_color.b=color.b*b;
					}

					/*
					 * UV作成処理
					 */
					if((p.unique&0x00010000)==0)
					{
						// A clear bit mirrors the quad horizontally by running U from 1 to 0.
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
						// The local offset is scaled by the plug scale only when GetTRS reports a
						// scale, then rotated and moved to the plug's position.
						_pos.x=p.pos.x*parent_scale.x;
						_pos.y=p.pos.y*parent_scale.y;
						_pos.z=p.pos.z*parent_scale.z;
					}
					else
					{
						_pos=p.pos;
					}
					parent_mat.GetRotate(out _pos,ref _pos);

					_pos.x+=parent_pos.x;
					_pos.y+=parent_pos.y;
					_pos.z+=parent_pos.z;

					float ff=p.frame;
					// World-space drift grows linearly with age.
					_pos.x+=ff*p.fv0.x;
					_pos.y+=ff*p.fv0.y;
					_pos.z+=ff*p.fv0.z;

					float f1=p.frame;
					// frame*(frame+1)/2 sums a constant downward pull over the frames. At age 10
					// this is 55 * -0.002, a drop of 0.11 on world y.
					float ff2=f1*0.5f*(f1+1);
					_pos.y+=ff2*(-0.002f);

					// On its first pass a particle only records its position relative to the plug,
					// so no quad is written that frame.
					if(p.prev_pos.x==float.MaxValue)
					{
						p.prev_pos=_pos-parent_pos;
						if(--cc==0)
						{
							break;
						}
						continue;
					}
					else
					{
						_vec1.x=_pos.x-parent_pos.x-p.prev_pos.x;
						_vec1.y=_pos.y-parent_pos.y-p.prev_pos.y;
						_vec1.z=_pos.z-parent_pos.z-p.prev_pos.z;

						float dd=_vec1.x*_vec1.x+_vec1.y*_vec1.y+_vec1.z*_vec1.z;
						// Only moves longer than 0.01 update the stored direction and reference
						// position. Shorter moves reuse the last direction, or skip drawing if
						// there is none yet.
						if(dd>0.0001f)
						{
							dd=1/UnityEngine.Mathf.Sqrt(dd);
							_vec1.x*=dd;
							_vec1.y*=dd;
							_vec1.z*=dd;

							p.move_dir=_vec1;
							p.prev_pos=_pos-parent_pos;
						}
						else
						{
							if(p.move_dir.x!=float.MaxValue)
							{
								_vec1=p.move_dir;
							}
							else
							{
								if(--cc==0)
								{
									break;
								}
								continue;
							}
						}

						if(_vec1.x==0&&_vec1.y==0&&_vec1.z==0)
						{
							_vec0=rhyme.rymFXObject._cam_right;
						}
						else
						{
							// The quad's width axis is the cross product of the travel direction
							// and the vector to the camera, so the strip lies along the motion and
							// faces the viewer.
							float __x=rhyme.rymFXObject._cam_pos.x-_pos.x;
							float __y=rhyme.rymFXObject._cam_pos.y-_pos.y;
							float __z=rhyme.rymFXObject._cam_pos.z-_pos.z;

							_vec0.x=_vec1.y*__z-__y*_vec1.z;
							_vec0.y=_vec1.z*__x-__z*_vec1.x;
							_vec0.z=_vec1.x*__y-__x*_vec1.y;
							_vec0.Normalize();
						}

						// Vertex positions are handed over relative to the plug's position.
						_pos.x-=parent_pos.x;
						_pos.y-=parent_pos.y;
						_pos.z-=parent_pos.z;

						{
							// Width is scaled along the side axis and length along the travel
							// axis, each times the plug scale from GetTRS.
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
						SetVtxColor(_colors,index,ref _color);
					}

					// After the last live particle in the block is handled, the remaining slots
					// are not scanned.
					if(--cc==0)
					{
						break;
					}
				}
			}
		}
	}
}
