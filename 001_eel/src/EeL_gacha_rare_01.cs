/*
 * Registers an effect built from the encoded ms_data whose particle layers are created by index.
 * It also defines layer 0, which spawns billboards on a small sphere around the transform that
 * grow, shrink, darken and fade. Layer 0's EmitParticles spends an interval timer and fills free
 * slots under a particle cap of 1, then calls UpdateParticles to age each particle by normalized
 * age r and write its quad positions and colors. A slot is free when its frame is FLT_MAX.
 */
using UnityEngine;
using rhyme;

namespace eel {
	[AddComponentMenu("EeL/EeL_gacha_rare_01")]
	public class EeL_gacha_rare_01 : rymFXScript
	{
		private static string ms_data = "AgMAAzIAAjVjMgCAB2VmX2ZsYXNoX2EAB2VmX2xpbmVfYQC0AAAAAAAAALQAAAACAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAA4XoUQD0K1z7NzEw9ECcAAJ+qqj4AAIA/AAAAAAAAAADgLgEAqC8AAAAAAAAWTgAAECcBAAAAAAAAAIA/AAAAAAIAAAAQJwAAAAAAAAAAgD4AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAADA4C4BAKgvAQAAAAAAFk4AABZOAAAWTgAAsE8AADB1AAA=";

		protected override void IS() { base._init(ms_data); }

		protected override rhyme.rymFXObject O(int i, object[] o)
		{
			// Maps a layer index to its particle object; indices other than 0 and 1 yield null.
			switch (i) {
				case 0: return new EeL_gacha_rare_01p0();
				case 1: return new EeL_gacha_rare_01p1();
				default: return null;
			}
		}

		public override uint GetStamp() { return 2014071712U; }

		public override string GetName() { return "EeL_gacha_rare_01"; }
	}

	class EeL_gacha_rare_01p0 : rhyme.rymFXParticle2Base
	{
		const float FLT_MAX=float.MaxValue, RYM_DEG2RAD90=1.570796F;
		private Block[] m_blocks=new Block[1];

		public EeL_gacha_rare_01p0() : base(0)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num=1U;
			Vector2[] uv={new Vector2(0,0),new Vector2(1,0),new Vector2(0,1),new Vector2(1,1)};
			SetTwoColors(new Color(0.502935F,0.502935F,1,1),1,2);
			InitMesh(16,new Color(1,1,1,1)*m_plug.real_color,uv);
			for(int i=0;i<1;i++) m_blocks[i]=new Block(i*64);
		}

		public override void Update(Camera camera,float elapsed_frame)
		{
			EmitParticles(elapsed_frame,m_fx.GetCurFrame(),true);
			m_mesh.vertices=m_verts;
		}

		private void EmitParticles(float elapsed_frame,float cur_frame,bool enable_skip)
		{
			float frame=cur_frame-m_plug.start;
			bool enable=m_plug.IsEnable(cur_frame);
			if(enable && CanEmit()){
				m_emit_frame-=elapsed_frame;
				if(m_emit_frame<=0){
					Vector3 pos=m_plug.transform.position;
					while(m_emit_frame<=0){
						float f=frame;
						float r=f/m_plug.frame_num;
						// The past-due amount becomes the particle's starting age, and a spawn
						// later than the particle's whole life is skipped.
						float start=-m_emit_frame;
						float life=30+m_rand.GetFloatSymmetry(15);
						if(start<=life){
							Ptcl p=null;
							int f_x=m_find_x,f_y=m_find_y;
							// The free-slot scan runs over the single block of 16 from the saved
							// cursor, and p stays null if no slot is free.
							for(int i=16;i>0;){
								Block block=m_blocks[f_y];
								while(f_x<16){
									if(block.ptcls[f_x].frame==FLT_MAX){
										p=block.ptcls[f_x];
										block.use_count++;
										m_active_num++;
										m_find_x=f_x+1;
										m_find_y=f_y;
										i=0;break;
									}
									f_x++;--i;
								}
								f_x=0;
								if(++f_y>=1) f_y=0;
							}
							m_find_x=f_x;
							m_find_y=f_y;
							if(p!=null){
								p.life=life;
								p.frame=-start;
								p.init_pos=pos;
								float sin,cos;
								// The first angle is GetFloat(3.141592) shifted down a quarter
								// turn. For the second, a non-negative random value becomes
								// FastSqrt times a quarter turn from +z, and a negative one
								// becomes the same measured from -z.
								rymSinCos.Get(m_rand.GetFloat(3.141592F)-RYM_DEG2RAD90 ,out sin,out cos);
								float angle=m_rand.GetFloatSymmetry();
								if(angle>=0) angle=rymUtil.FastSqrt(angle)*RYM_DEG2RAD90;
								else angle=3.141593F-rymUtil.FastSqrt(-angle)*RYM_DEG2RAD90;
								float sin2,cos2;
								rymSinCos.Get(angle,out sin2,out cos2);
								// (sin*sin2, cos*sin2, cos2) has length 1, so each particle starts
								// 0.2 from the origin. For example, sin=0, cos=1 and sin2=1 give
								// (0, 0.2, 0).
								p.pos.x=0.2F*sin*sin2;
								p.pos.y=0.2F*cos*sin2;
								p.pos.z=0.2F*cos2;
							}
						}
						// The next spawn comes 30 frames plus a random offset later, clamped to at
						// least 1 so the while loop advances.
						float r_interval=30+m_rand.GetFloatSymmetry(15);
						m_emit_frame+=r_interval>=1? r_interval:1;
					}
				}
			}
			UpdateParticles(elapsed_frame);
		}

		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public float frame=FLT_MAX;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls=new Ptcl[16];
			public Block(int idx)
			{
				idx_top=idx;
				for(int i=0;i<16;i++) ptcls[i]=new Ptcl();
			}
		}

		private void UpdateParticles(float elapsed_frame)
		{
			// 変換行列海取得
			Vector3 trans,scale,inv_dst_scl,inv_cam_scl,inv_dst_cam_scl;
			Quaternion rot;
			rymMatrix3x3 mtx_inv_dst_rot;
			bool is_sclchg=GetTRS(out trans,out rot,out scale,out mtx_inv_dst_rot,out inv_dst_scl,out inv_cam_scl,out inv_dst_cam_scl);
			// 更新判断
			bool enable_update=(elapsed_frame>0);
			Color pre_color=m_plug.real_color;
			Color color=new Color();
			m_update_color=true;
			color.b=pre_color.b;
			// 板ポリ回転値を計算
			Vector3 bb_vec0,bb_vec1;
			// Billboard edge vectors come from the camera rotation times a fixed rotation about z,
			// shared by every particle.
			Quaternion quaternion_yxz=_cam_rot*new Quaternion( 0, 0, 0.382683F,0.92388F);
			Rot2Vec(out bb_vec0,out bb_vec1,ref quaternion_yxz);
			Vector3 _scale=new Vector3(1,1,1);
			// 各粒子の更新
			Vector2[] rf_uv=m_uvs;
			Color[] rf_color=m_colors;
			foreach(Block p in m_blocks){
				if(p==null) break;
				if(p.use_count>0){
					int use_count=p.use_count;
					for(int i=15;i>=0;i--){
						Ptcl ptcl=p.ptcls[i];
						if(ptcl.frame==FLT_MAX) continue;
						int idx_top=p.idx_top+(i<<2);
						// 更新
						float r;
						if(enable_update){
							float tmp_f;
							if(ptcl.frame>=0){
								tmp_f=elapsed_frame;
								ptcl.frame+=tmp_f;
							} else {
								ptcl.frame=tmp_f=-ptcl.frame;
							}
							// Expiry clears the quad and frees the slot, and use_count stops the
							// slot loop once every live particle in the block is handled.
							if(ptcl.frame>ptcl.life){
								ClearVtx(idx_top);
								ptcl.frame=FLT_MAX;
								p.use_count--;
								m_active_num--;
								if(--use_count==0) break;
								continue;
							}
							tmp_f=ptcl.frame;
							r=tmp_f/ptcl.life;
						} else {
							float tmp_f=ptcl.frame;
							r=tmp_f/ptcl.life;
						}
						Vector3 vec0=bb_vec0;
						Vector3 vec1=bb_vec1;
						// s
						float scale_x,scale_y;
						float tmp_f2=r;
						// Size eases in from 0.2 to 1 over the first 20% of life, then shrinks
						// linearly to 0.1, and is halved below. For example, r=0.1 gives
						// 0.2+0.8*0.25 = 0.4, then 0.2.
						if(tmp_f2<0.2F){
							tmp_f2*=5; tmp_f2*=tmp_f2;
							scale_x=0.2F+0.8F*tmp_f2;
							scale_y=0.2F+0.8F*tmp_f2;
						} else {
							tmp_f2=(tmp_f2-0.2F)*1.25F;
							scale_x=1-0.9F*tmp_f2;
							scale_y=1-0.9F*tmp_f2;
						}
						_scale.x=0.5F*scale_x;
						_scale.y=0.5F*scale_y;
						// color
						float gb;
						float tmp_f3=r;
						// Red and green fade linearly from 0.252446 of the plug color to zero,
						// while blue keeps the plug value. Alpha is 1-r^2, so r=0.5 gives 0.75.
						gb=0.252446F+-0.252446F*tmp_f3;
						color.r=pre_color.r*gb;
						color.g=pre_color.g*gb;
						float alpha;
						float tmp_f4=r;
						tmp_f4*=tmp_f4;
						alpha=1-tmp_f4;
						color.a=pre_color.a*alpha;
						Vector3 pos=ptcl.pos;
						if(is_sclchg){
							pos.x*=scale.x;
							pos.y*=scale.y;
							pos.z*=scale.z;
						}
						// The offset is rotated by mtx_inv_dst_rot, and adding then subtracting
						// trans leaves it unchanged for SetVtxPos.
						mtx_inv_dst_rot.GetRotate(out pos,ref pos);
						pos.x+=trans.x;
						pos.y+=trans.y;
						pos.z+=trans.z;
						pos.x-=trans.x;
						pos.y-=trans.y;
						pos.z-=trans.z;
						// _scale
						float pos_x,pos_y;
						pos_x=_scale.x*scale.x;
						pos_y=_scale.y*scale.y;
						vec0.x*=pos_x; vec0.y*=pos_x; vec0.z*=pos_x;
						vec1.x*=pos_y; vec1.y*=pos_y; vec1.z*=pos_y;
						SetVtxPos(idx_top,ref pos,ref vec0,ref vec1);
						SetVtxColor(rf_color,idx_top,ref color);
						if(--use_count==0) break;
					}
				}
			}
		}

	};
}
