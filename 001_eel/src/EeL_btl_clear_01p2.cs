/*
 * Animates one textured quad over a 95-frame life. Over the first quarter it shrinks from 20 times
 * its base size of 90 to normal size, while its colour and alpha follow piecewise curves scaled by
 * the plug colour. Update calls E, which counts down the inherited emission timer and claims a
 * free Ptcl slot. E then calls P, which ages live slots, frees expired ones and writes their
 * vertices and colours. Only after that does Update hand m_verts to the mesh.
 */
using rhyme;

namespace eel
{
	class EeL_btl_clear_01p2 : rymFXParticle2Base
	{	
		private class Ptcl
		{
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value set at emission is flipped
			/// positive by P on its first simulated step.
			/// </summary>
			public float frame = float.MaxValue;
		}
		
		/// <summary>
		/// Pool of 16 slots; each slot owns four vertices starting at idx_top + slot*4, and
		/// use_count lets P stop early.
		/// </summary>
		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int loop=0; loop<16; loop++) this.ptcls[loop]=new Ptcl();
			}
		}
		
		private Block[] m_blocks = new Block[1];
		
		public EeL_btl_clear_01p2() : base(2) {}
		
		public override void Init()
		{
			this.m_max_ptcl_num = 9;
			
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]{new UnityEngine.Vector2(0.500000f,0.750000f),
				new UnityEngine.Vector2(0.750000f,0.750000f),
				new UnityEngine.Vector2(0.500000f,1.000000f),
				new UnityEngine.Vector2(0.750000f,1.000000f)};
			this.SetTwoColors(new UnityEngine.Color(1.000000f,0.502935f,0.878669f,0.000000f),1.000000f,2.000000f);
			this.InitMesh(16,new UnityEngine.Color(1.000000f,1.000000f,1.000000f,1.000000f)*this.m_plug.real_color,uvs);
			
			for(int i=0; i<1; ++i) this.m_blocks[i] = new Block(i*64);
		}
		
		public override void Update(UnityEngine.Camera camera,float elapsed_frame)
		{
			this.E(elapsed_frame,this.m_fx.GetCurFrame(),true);
			this.m_mesh.vertices = this.m_verts;
		}
		
		private void E(float elapsed_frame,float cur_frame,bool enable_skip)
		{
			float r28 = cur_frame - this.m_plug.start;
			bool r9 = this.m_plug.IsEnable(cur_frame);
			if(r9&&this.CanEmit()) { do {
				this.m_emit_frame -= elapsed_frame;
				if(this.m_emit_frame<=0)
				{
					UnityEngine.Vector3 r8 = this.m_plug.transform.position;
					// m_emit_frame persists between calls. Each pass settles one due emission and
					// moves the timer 10 frames later, so timer 0 with elapsed 25 gives passes at
					// -25, -15 and -5, leaving the timer at 5.
					for(; this.m_emit_frame<=0; this.m_emit_frame += 10) {
						float lr27 = r28;
						float fr28 = lr27/this.m_plug.frame_num;
						float r11 = -this.m_emit_frame;
						// Emissions more than 95 frames late would already be expired, and once
						// m_emit_count is 1 nothing more is made; continue still runs the += 10,
						// so the loop ends.
						if(r11>95||this.m_emit_count>=1) continue;
						++this.m_emit_count;
						Ptcl r12 = null;
						int count = this.m_find_x;
						int blk_no = this.m_find_y;
						// The scan starts at the stored cursor; the outer loop stops when a slot
						// is taken or when check, lowered per busy slot, reaches zero.
						int check = 16;
						while(check>0) {
							Block r14 = this.m_blocks[blk_no];
							while(count<16) { if(r14.ptcls[count].frame==float.MaxValue) {
								r12 = r14.ptcls[count];
								r14.use_count+=1;
								++this.m_active_num;
								this.m_find_x = count+1;
								this.m_find_y = blk_no;
								check = 0;
								break;
							} ++count; --check; }
							count = 0;
							if((blk_no+=1)>=1) blk_no=0; 
						}
						this.m_find_x = count;
						this.m_find_y = blk_no;
						if(r12==null) continue;
						// Storing the lateness negated makes P start the particle at that age: r11
						// of 5 gives frame -5, which P turns into 5 without adding elapsed_frame.
						r12.frame = -r11;
						r12.init_pos = r8;
						r12.pos.x = r12.pos.y = r12.pos.z = 0;
					}
				}
			} while(false); }
			this.P(elapsed_frame);
		}
		void P(float elapsed_frame) 
		{
			UnityEngine.Vector3 r21,r22;
			UnityEngine.Quaternion r23;
			rhyme.rymMatrix3x3 r24;
			UnityEngine.Vector3 r20,r26,r8;
			bool r8_is_enable=this.GetTRS(out r21,out r23,out r22,out r24,out r20,out r26,out r8);
			bool r9_is_simulate=elapsed_frame>0;
			UnityEngine.Color r10_color = this.m_plug.real_color;
			UnityEngine.Color r11_color = new UnityEngine.Color();
			this.m_update_color = true;
			UnityEngine.Vector3 r28_rot2_a = new UnityEngine.Vector3(1,0,0);
			UnityEngine.Vector3 r29_rot2_b = new UnityEngine.Vector3(0,1,0);
			UnityEngine.Vector3 r30_size =  new UnityEngine.Vector3(1,1,1);
			UnityEngine.Vector2[] r14_uv = this.m_uvs;
			UnityEngine.Color[] r15_colors = this.m_colors;
			foreach(Block r12_ptcl_blk in this.m_blocks)
			{
				if(r12_ptcl_blk==null) break;
				if(r12_ptcl_blk.use_count>0)
				{
					int r15_cnt = r12_ptcl_blk.use_count;
					for(int r16_king=15; r16_king>=0; --r16_king)
					{
						Ptcl r17_ptcl = r12_ptcl_blk.ptcls[r16_king];
						if(r17_ptcl.frame!=float.MaxValue)
						{
							int siv = r12_ptcl_blk.idx_top+(r16_king*4);
							float r18_fr,r19_ratio;
							UnityEngine.Vector3 fr18;
//simulate---
							if(r9_is_simulate)
							{
								float r20_0;
								if(r17_ptcl.frame>=0) r17_ptcl.frame+=(r20_0=elapsed_frame); else r20_0=-(r17_ptcl.frame=-r17_ptcl.frame);
								// An expired slot is cleared and freed but still counts toward
								// r15_cnt, which breaks the walk once every live slot has been
								// visited.
								if(r17_ptcl.frame>95)
								{
									this.ClearVtx(siv);
									r17_ptcl.frame = float.MaxValue;
									r12_ptcl_blk.use_count-=1;
									--this.m_active_num;
									if((r15_cnt-=1)==0) break;
									continue;								
								}
								r18_fr = r17_ptcl.frame;
								r19_ratio = r18_fr*(1/95.0f);
							}
							else
							{
								r18_fr = r17_ptcl.frame;
								r19_ratio = r18_fr*(1/95.0f);
							}
//update params
							UnityEngine.Vector3 a_m,b_m;
							float sc_z,sc_y;
							float lf25 = r19_ratio;
							// Scale drops linearly from 20 to 1 over the first quarter; ratio
							// 0.125 gives 20 - 19*0.5 = 10.5, a size of 945.
							if(lf25<0.25f)
							{
								lf25=lf25*4;
								sc_z = 20.000000f+-19.000000f*lf25;
								sc_y = 20.000000f+-19.000000f*lf25;
							}
							else
							{
								lf25=(lf25-0.25f)*1.333333f;
								sc_z = 1.000000f;
								sc_y = 1.000000f;
							}
							r30_size.z = 90.000000f*sc_z;
							r30_size.y = 90.000000f*sc_y;
							a_m=r28_rot2_a;
							b_m=r29_rot2_b;
							float lr11,lr12,lr13;
							float lf26 = r19_ratio;
							// RGB stays 0 for the first quarter. Red then falls from 1 to 0.252446
							// and green and blue fall to 0 by ratio 0.5, and red ends at 0.127202.
							if(lf26<0.25f)
							{
								lr11=lr12=lr13=0;
							}
							else if(lf26<0.500000f)
							{
								lf26=(lf26-0.25f)*4;
								lr11 = 1.000000f+-0.747554f*lf26;
								lr12 = 1.000000f+-1.000000f*lf26;
								lr13 = 1.000000f+-1.000000f*lf26;
							}
							else
							{
								lf26=(lf26-0.500000f)*2;
								lr11 = 0.252446f+-0.125244f*lf26;
								lr12 = 0.000000f;
								lr13 = 0.000000f;
							}
							r11_color.r = r10_color.r * lr11;
							r11_color.g = r10_color.g * lr12;
							r11_color.b = r10_color.b * lr13;
							float lr14;
							float lf27 = r19_ratio;
							// Alpha rises to 1 by ratio 0.25, holds until 0.4, then falls as 1
							// minus the squared rescaled time; ratio 0.7 gives (0.3*1.666667)^2 =
							// 0.25, so alpha 0.75.
							if(lf27<0.25f)
							{
								lf27=lf27*4;
								lr14 = lf27;
							} else if(lf27<0.4f)
							{
								lf27=(lf27-0.25f)*6.666666f;
								lr14=1;
							}
							else
							{
								lf27=(lf27-0.4f)*1.666667f;
								lf27*=lf27;
								lr14=1 - lf27;
							}
							r11_color.a = r10_color.a * lr14;
							
							if(r8_is_enable) 
							{
								fr18.x = r17_ptcl.pos.x * r22.x;
								fr18.y = r17_ptcl.pos.y * r22.y;
								fr18.z = r17_ptcl.pos.z * r22.z;
							}
							else
							{
								fr18 = r17_ptcl.pos;
							}
							r24.GetRotate(out fr18,ref fr18);
							this.Rot2Vec(ref a_m,ref b_m,ref r24);
							
							fr18.x += r21.x;
							fr18.y += r21.y;
							fr18.z += r21.z;
							fr18.x -= r21.x;
							fr18.y -= r21.y;
							fr18.z -= r21.z;
							
							float wkx = r30_size.z*r22.x;
							float wky = r30_size.y*r22.y;
							// wkx and wky are width and height after r22 scaling; the origin moves
							// back along a_m by 0.6 of the width before both axes are stretched
							// for SetVtxPos.
							float wkz = -0.600000f*wkx;
							fr18.x += a_m.x*wkz;
							fr18.y += a_m.y*wkz;
							fr18.z += a_m.z*wkz;
							
							a_m.x*=wkx;
							a_m.y*=wkx;
							a_m.z*=wkx;
							
							b_m.x*=wky;
							b_m.y*=wky;
							b_m.z*=wky;
							
							this.SetVtxPos(siv,ref fr18,ref a_m,ref b_m);
							rymFXParticle2Base.SetVtxColor(r15_colors,siv,ref r11_color);
							if((r15_cnt-=1)==0) break;
						}
					}
				}
			}
		}
	}
}
