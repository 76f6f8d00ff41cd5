/*
 * Particle emitters that spawn quads from an emitter, age them on a frame clock and write their
 * four corners into a shared 16-quad mesh, plus a Unity script component that hands an embedded
 * setup string to its base and creates effect objects by index. Init must run first because it
 * builds the mesh and the single 16-slot Block. Each Update then runs UpdateImpl, which emits from
 * a countdown held in m_emit_frame and finds free slots through the m_find_x/m_find_y cursor.
 * UpdateImpl ends by calling UpdateLife to age, move and write vertices, and Update then uploads
 * the vertex array, plus UVs in p2 and p3. The p1 emitter stretches its quads along their motion
 * and drives one child object per particle, while p2 and p3 spin camera-facing quads that grow
 * over a 60-frame life.
 */
using UnityEngine;
using System;
using rhyme;

namespace eel
{
/// <summary>
/// Emits a particle every 10 frames with a fixed 40-frame life, and draws each one as a quad
/// stretched along its motion and turned toward the camera.
/// </summary>
class EeL_slot_bg_light_01p1 : rymFXParticle2Base {
	/// <summary>
	/// One block of 16 slots; the loops below wrap the block index at 1, so this length and those
	/// bounds must change together.
	/// </summary>
	Block[] m_blocks=new Block[1];
	public
	EeL_slot_bg_light_01p1(object[] child_objects)
		:base(2)
	{
		// Child samples are registered for the supplied child objects first and then for this
		// object.
		P2ChildObject_Script_InitChildSamples(child_objects);
		P2ChildObject_Script_InitChildSamples(this);
	}
	protected 
	override
	bool GetNoDrawForChildFlag()
	{
		return true;
	}
	public 
	override
	void Init()
	{
		// Up to 16 quads fit in the mesh, and vertex k of each quad gets uv[k], which covers the
		// full texture.
		m_max_ptcl_num=4;
		Vector2[] uv={new Vector2(0,0),new Vector2(1,0),new Vector2(0,1),new Vector2(1,1)};
		InitMesh(
			16,
			new Color(1,1,1,	1)*m_plug.real_color,
			uv
		);
		for(int i=0;i<1;++i)
		{
			// Each block owns 64 consecutive vertices (16 slots × 4 corners), so block i starts at
			// vertex i*64.
			Block block=new Block(i*64
								);
			m_blocks[i]=block;
		}
		InitSamples();
	}
	/**
	do the frame update here. this function is proced after Update of script,
	and does NOT affect the timeline because it MUST NOT be called if player
	is paused.
	*/
	public 
	override
	void Update(Camera camera,float elapsed_frame)
	{
		// The order is samples, then emission and ageing, then the upload; setting the mesh
		// vertices before UpdateImpl would show last frame's positions.
		UpdateSamples();
		UpdateImpl(elapsed_frame,m_fx.GetCurFrame(),true);
		m_mesh.vertices=m_verts;
	}
	void UpdateImpl(float elapsed_frame,float cur_frame,bool enable_skip)
	{
		float frame=cur_frame-m_plug.start;
		bool cur_enable=m_plug.IsEnable(cur_frame);
		// emit . enable_emit is false if apply child options
		if(cur_enable && CanEmit())
		{
			// The countdown carries its remainder across frames, so emission stays on a 10-frame
			// grid however the elapsed time is split.
			m_emit_frame-=elapsed_frame;
			if(m_emit_frame<=0)
			{
				Vector3 root_pos=m_plug.transform.position;
				Quaternion lcl_rot=m_plug.transform.rotation;
				rymMatrix3x3 mtx_rot;
				mtx_rot=new rymMatrix3x3();
				mtx_rot.FromQuaternion(ref lcl_rot);
				Vector3 lcl_scale=m_plug.transform.lossyScale;
				// A lossy scale of exactly one is flagged by putting float.MaxValue in x, so the
				// per-particle multiply below can be skipped.
				if(Mathf.Abs(1-lcl_scale.x)<0.000001f 
					&& Mathf.Abs(1-lcl_scale.y)<0.000001f 
					&& Mathf.Abs(1-lcl_scale.z)<0.000001f){
					lcl_scale.x=float.MaxValue;
				}
				// Example: a countdown of -25 gives three particles with backlog ages 25, 15 and
				// 5, and leaves the countdown at 5 for next time.
				for(;m_emit_frame<=0;m_emit_frame+=10)
				{
					// update for each ptcl
					float cycle_frame=frame%m_plug.frame_num;
					float frame_ratio=cycle_frame/m_plug.frame_num;
					// life is how many frames ago this emission moment lay; anything older than
					// the 40-frame life would already be dead, so it is skipped.
					float life=-m_emit_frame;
					if(life>40)
						continue;
					{
						Ptcl ptcl=null;
						// Scans for a free slot (frame == float.MaxValue), starting at the saved
						// cursor and wrapping, and checks at most 16 slots before giving up.
						int remain=m_find_x;
						int idx=m_find_y;
						int loop=16;
						while(loop>0){
							Block block=m_blocks[idx];
							while(remain < 16)
							{
								if(block.ptcls[remain].frame==float.MaxValue){
									ptcl=block.ptcls[remain];
									++block.use_count;
									++m_active_num;
									m_find_x=remain+1;
									m_find_y=idx;
									loop=0;
									break;
								}
								++remain;
								--loop;
							}
							remain=0;
							if(++idx>=1){
								idx=0;
							}
						}
						// The cursor is stored from where the scan stopped, and the next emission
						// starts from it.
						m_find_x=remain;
						m_find_y=idx;
						if(ptcl==null){
							continue;	// no more available?
						}
						// A negative frame marks a fresh particle; its first UpdateLife advances
						// it by this backlog instead of by elapsed_frame.
						ptcl.frame=-life;
						ptcl.init_pos=root_pos;
						// fv0 is the offset (10,10,0) turned by the emitter rotation, scaled
						// unless the scale is unit; it is the amplitude of the sideways swing.
						mtx_rot.GetRotate(out ptcl.fv0,	10,	10,	0);
						if(lcl_scale.x!=float.MaxValue){
							ptcl.fv0.x*=lcl_scale.x;
							ptcl.fv0.y*=lcl_scale.y;
							ptcl.fv0.z*=lcl_scale.z;
						}
						// A random term plus a fixed -1.4835 radians gives the emission angle, and
						// that angle picks a point on an ellipse 150 wide and 500 tall.
						float speed=m_rand.GetFloat(-0.1745329238474369f)	-1.48352986419518385277345461f;	// PI/17.999992
						ptcl.pos.x=rymSinCos.Sin(speed)*150.0f;
						ptcl.pos.y=rymSinCos.Cos(speed)*500.0f;
						ptcl.pos.z=0;
						// Direction of travel is the unit vector toward that starting point, so
						// particles move straight out from where they start.
						ptcl.speed=ptcl.pos;
						ptcl.speed.Normalize();
						float r_cur=m_rand.GetFloatSymmetry(0.5f);
						// All three scale factors share one random value, so the quad keeps its
						// proportions.
						ptcl.w0=1.0f+r_cur;
						ptcl.w1=1.0f+r_cur;
						ptcl.w2=1.0f+r_cur;
						// w3 and w4 later scale the green and blue channels, each by a random
						// fraction of its base factor.
						ptcl.w3=0.25244626f*(1.0f-m_rand.GetFloat(0.5f));
						ptcl.w4=0.377691f*(1.0f-m_rand.GetFloat(0.5f));
						// float.MaxValue in x means "not yet known" for both the previous position
						// and the motion direction.
						ptcl.prev_pos.x=float.MaxValue;
						ptcl.move_dir.x=float.MaxValue;
					}
				}
			}
		}

		// lifecycle
		UpdateLife(elapsed_frame);
	}
	void UpdateLife(float elapsed_frame)
	{
		// impl lifecycle
		Vector3 parent_pos,parent_scale,w,dir,d;
		Quaternion parent_rot;
		rymMatrix3x3 parent_mtx;
		// GetTRS fills the parent transform; valid_scale decides whether particle positions are
		// multiplied by parent_scale.
		bool valid_scale=GetTRS(out parent_pos,out parent_rot,out parent_scale,out parent_mtx,out w,out dir,out d);
		// With no elapsed time, particles are neither aged nor moved and are only redrawn.
		bool update_trans=elapsed_frame>0;

		var child_info=new P2ChildObject_Script_ChildProcInfo(elapsed_frame,m_child_samples
			);

		
		//=========================================================
		// service
		//=========================================================
		child_info.life=40f;
		// Emitter-level children run once per frame before any particle; child_info.life is set to
		// the same 40 frames as the particles.
		P2ChildObject_Script_Proc(m_child_objs,elapsed_frame);
		//=========================================================
		// work
		//=========================================================
		Color real_color=m_plug.real_color;
		Color target_color;
		target_color=new Color();
		// Red and alpha come straight from the plug colour, while green and blue are set per
		// particle below.
		m_update_color=true;
		target_color.r=real_color.r;
		target_color.a=real_color.a;
		
		Vector3 pr=new Vector3(1,1,1);

		Vector2[]		uvs=m_uvs;
		Color[]			colors=m_colors;

		foreach(Block block in m_blocks)
		{
			if(block==null)
			{
				break;
			}
			if(block.use_count<=0)
			{
				continue;
			}
			// rest counts the live slots still to visit, so the loop can stop once all of them are
			// handled.
			int rest=block.use_count;
			for(int block_n=15;block_n>=0;--block_n)
			{
				Ptcl ptcl=block.ptcls[block_n];
				if(ptcl.frame==float.MaxValue){
					continue;
				}
				// Each slot owns four vertices: slot 5 of block 0 writes vertices 20 to 23.
				int top	 =block.idx_top+(block_n<<2);
				float t,frame;
				bool valid_draw;
				// update life & reset at life finish
				if(update_trans){
					// A fresh particle (negative frame) jumps to its backlog age, and a running
					// one adds elapsed_frame.
					if(ptcl.frame>=0){
						frame=elapsed_frame;
						ptcl.frame+=frame;
					}else{
						frame=-ptcl.frame;
						ptcl.frame=frame;
					}
					// Overshoot is cut from the step: at frame 38 with 5 elapsed the frame reaches
					// 43, so only 2 frames of movement apply and the particle dies.
					if(ptcl.frame>40){
						frame-=ptcl.frame-40;
						ptcl.frame=40;
						valid_draw=false;
						t=40;
					}else{
						valid_draw=true;
						t=ptcl.frame;
					}
					// t is normalised age, 0 to 1 over the 40 frames, and is passed to the
					// children.
					t=t*0.025f;
				
					// Constant speed of 8 units per frame along the unit direction.
					float speed=8;
					frame=speed*frame;
					ptcl.pos.x+=ptcl.speed.x*frame;
					ptcl.pos.y+=ptcl.speed.y*frame;
					ptcl.pos.z+=ptcl.speed.z*frame;
				}else{
					valid_draw=true;
					t=ptcl.frame;
					t=t*0.025f;
				}
				float scale_x	=ptcl.w0;
				float scale_y	=ptcl.w1;
				float scale_z	=ptcl.w2;
				// The quad size is 5 units times the particle scale.
				pr.x=5*scale_x;
				pr.y=5*scale_y;
				child_info.scale.x	=scale_x*parent_scale.x;
				child_info.scale.y	=scale_y*parent_scale.y;
				child_info.scale.z	=scale_z*parent_scale.z;
				
				float mix_g	=ptcl.w3;
				float mix_b	=ptcl.w4;
				
				// Example: a w3 of 0.2 leaves the quad with one fifth of the plug's green.
				target_color.g=real_color.g*mix_g;
				target_color.b=real_color.b*mix_b;
								
				// world
				if(valid_scale)
				{
					// Local position is scaled by the parent (when allowed), rotated by the parent
					// matrix, then offset by the parent position.
					w.x=ptcl.pos.x*parent_scale.x;
					w.y=ptcl.pos.y*parent_scale.y;
					w.z=ptcl.pos.z*parent_scale.z;
				}else{
					w=ptcl.pos;
				}
				parent_mtx.GetRotate(out w,ref w);		// lokal2parent
				w.x+=parent_pos.x;
				w.y+=parent_pos.y;
				w.z+=parent_pos.z;
				// add swing
				float swing_t=ptcl.frame;
				// The swing goes through 1.5 degrees of sine per frame, so at the 40-frame end it
				// reaches sin(60°) ≈ 0.87 of fv0.
				float swing=rymSinCos.Sin(swing_t*0.017453292519943295f*1.5f);
				w.x+=swing*ptcl.fv0.x;
				w.y+=swing*ptcl.fv0.y;
				w.z+=swing*ptcl.fv0.z;
				// On a particle's first drawn frame there is no earlier position to form a
				// direction from, so only the position is recorded.
				if(ptcl.prev_pos.x==float.MaxValue){
					ptcl.prev_pos=w-parent_pos;

					if(--rest==0){break;}
					continue;
				}
				
				// Direction comes from world movement since last frame, measured relative to the
				// parent so that moving the emitter does not alone set it.
				d.x=w.x-parent_pos.x-ptcl.prev_pos.x;
				d.y=w.y-parent_pos.y-ptcl.prev_pos.y;
				d.z=w.z-parent_pos.z-ptcl.prev_pos.z;

				float mv2=d.x*d.x+d.y*d.y+d.z*d.z;
				// Only moves longer than 0.01 units update the direction; shorter ones reuse the
				// last direction, or skip the particle if none exists yet.
				if(mv2>0.0001f){
					mv2=1.0f/Mathf.Sqrt(mv2);
					d.x=d.x*mv2;
					d.y=d.y*mv2;
					d.z=d.z*mv2;
					ptcl.move_dir=d;
					ptcl.prev_pos=w-parent_pos;
				}else{
					if(ptcl.move_dir.x!=float.MaxValue){
						d=ptcl.move_dir;
					}else{
						if(--rest==0){break;}
						continue;
					}
				}

				// The width axis is perpendicular to both the motion and the line to the camera,
				// so the stretched quad faces the viewer.
				if(d.x==0 && d.y==0 && d.z==0){
					dir=rymFXObject._cam_right;
				}else{
					var packed_x=rymFXObject._cam_pos.x-w.x;
					var packed_y=rymFXObject._cam_pos.y-w.y;
					var packed_z=rymFXObject._cam_pos.z-w.z;
					dir.x=d.y*packed_z-packed_y*d.z;
					dir.y=d.z*packed_x-packed_z*d.x;
					dir.z=d.x*packed_y-packed_x*d.y;
					dir.Normalize();
				}
				// The child faces along forward = dir × d with d as up, which matches the quad's
				// orientation.
				child_info.rot.SetLookRotation(Vector3.Cross(dir,d),d);

				// Children get the world position, while the mesh vertices use the parent-relative
				// position computed next.
				child_info.pos	=w;

				w.x-=parent_pos.x;
				w.y-=parent_pos.y;
				w.z-=parent_pos.z;

				// The width axis is scaled by the X size and the motion axis by the Y size, both
				// times the parent scale.
				var packed_factor_x=pr.x*parent_scale.x;
				var packed_factor_y=pr.y*parent_scale.y;
				dir.x=dir.x*packed_factor_x;
				dir.y=dir.y*packed_factor_x;
				dir.z=dir.z*packed_factor_x;
				d.x=d.x*packed_factor_y;
				d.y=d.y*packed_factor_y;
				d.z=d.z*packed_factor_y;

				// A dying particle is not written; its quad is cleared below instead.
				if(valid_draw)
				{
					SetVtxPos(top,ref w,ref dir,ref d);
					SetVtxColor(colors,top,ref target_color);
				}
				child_info.color	=target_color;
				// Children still get this frame's update, with t = 1 on the dying frame, before
				// they are freed.
				P2ChildObject_Script_Proc(ref child_info,
					ptcl.child_objects,
					t
				);
				// Frees the slot: the quad is cleared, children are released, and the sentinel
				// frame and both counters are restored.
				if(!valid_draw)
				{
					ClearVtx(top);
					FreeChild(ptcl.child_objects);
					ptcl.frame=float.MaxValue;
					--block.use_count;
					--m_active_num;
				}
				if(--rest==0){break;}
			}
		}
	}
	/**
	any related graphic resource to draw this object.
	NOTE: this function should be called at rendering timing.
	*/
	public 
	override
	void Draw(Camera camera)
	{
		// Only the child samples are drawn here; the particle quads live in the mesh updated in
		// Update.
		DrawSamples();
	}
	/// <summary>
	/// Per-slot state. frame is float.MaxValue when the slot is free, negative right after
	/// emission, and otherwise the age in frames.
	/// </summary>
	class Ptcl{
		public float	frame=float.MaxValue;
		/// <summary>
		/// Holds the one child object per particle, processed and freed in UpdateLife.
		/// </summary>
		public rymFXObjectBase[] child_objects=new rymFXObjectBase[1];
		public Vector3	pos;
		public Vector3	init_pos;
		public Vector3	speed;
		public Vector3	prev_pos;
		public Vector3	move_dir;
		public Vector3	fv0;
		public float	w0;
		public float	w1;
		public float	w2;
		public float	w3;
		public float	w4;
	};
	/// <summary>
	/// A fixed group of 16 slots sharing one 64-vertex range of the mesh.
	/// </summary>
	class Block{
		public Block(int idx){
			idx_top=idx;
			for(var i=0;i<16;++i){
				ptcls[i]=new Ptcl();
			}
		}
		/// <summary>
		/// Counts live slots; emission raises it and death lowers it.
		/// </summary>
		public int	use_count;
		public int	idx_top;
		public Ptcl[]ptcls=new Ptcl[16];
	}
}

/// <summary>
/// Emits camera-facing quads at random intervals of about 30 frames; they live 60 frames, speed up,
/// grow and spin through three turns.
/// </summary>
class EeL_slot_bg_light_01p2 : rymFXParticle2Base {
	Block[] m_blocks=new Block[1];
	public
	EeL_slot_bg_light_01p2()
		:base(4)
	{
	}
	/*
	any initialize to do for use.
	*/
	public 
	override
	void Init()
	{
		m_max_ptcl_num=6;
		// The UVs start at zero because SetVtxUVRot rewrites them every frame, and Update uploads
		// them.
		Vector2[] uv={default(Vector2),default(Vector2),default(Vector2),default(Vector2)};
		InitMesh(
			16,
			new Color(1,1,1,	1)*m_plug.real_color,
			uv
		);
		for(int i=0;i<1;++i)
		{
			Block block=new Block(i*64
								);
			m_blocks[i]=block;
		}
	}
	/*
	do the frame update here. this function is proced after Update of script,
	and does NOT affect the timeline because it MUST NOT be called if player
	is paused.
	*/
	public 
	override
	void Update(Camera camera,float elapsed_frame)
	{
		UpdateImpl(elapsed_frame,m_fx.GetCurFrame(),true);
		m_mesh.vertices=m_verts;
		m_mesh.uv=m_uvs;
	}
	void UpdateImpl(float elapsed_frame,float cur_frame,bool enable_skip)
	{
		float frame=cur_frame-m_plug.start;
		bool cur_enable=m_plug.IsEnable(cur_frame);
		// emit . enable_emit is false if apply child options
		if(cur_enable && CanEmit())
		{
			m_emit_frame-=elapsed_frame;
			if(m_emit_frame<=0)
			{
				Vector3 root_pos=m_plug.transform.position;
				while(m_emit_frame<=0)
				{
					// update for each ptcl
					float cycle_frame=frame%m_plug.frame_num;
					float frame_ratio=cycle_frame/m_plug.frame_num;
					float life=-m_emit_frame;
					// Emission moments older than the 60-frame life produce no particle, but the
					// countdown still advances.
					if(life<=60)
					{
						Ptcl ptcl=null;
						int remain=m_find_x;
						int idx=m_find_y;
						int loop=16;
						while(loop>0){
							Block block=m_blocks[idx];
							while(remain < 16)
							{
								if(block.ptcls[remain].frame==float.MaxValue){
									ptcl=block.ptcls[remain];
									++block.use_count;
									++m_active_num;
									m_find_x=remain+1;
									m_find_y=idx;
									loop=0;
									break;
								}
								++remain;
								--loop;
							}
							remain=0;
							if(++idx>=1){
								idx=0;
							}
						}
						m_find_x=remain;
						m_find_y=idx;
						if(ptcl!=null){
							ptcl.frame=-life;
							ptcl.init_pos=root_pos;
							// The angle term is positive here, so particles head to the opposite
							// side from the p1 and p3 emitters.
							float speed=m_rand.GetFloat(0.1745329238474369f)	+1.48352986419518385277345461f;	// PI/17.999992
							ptcl.pos.x=rymSinCos.Sin(speed)*150.0f;
							ptcl.pos.y=rymSinCos.Cos(speed)*500.0f;
							ptcl.pos.z=0;
							ptcl.speed=ptcl.pos;
							ptcl.speed.Normalize();
							// Each channel gets its own random factor, so every particle takes a
							// slightly different tint.
							ptcl.w0=1.0f-m_rand.GetFloat(0.5f);
							ptcl.w1=1.0f-m_rand.GetFloat(0.5f);
							ptcl.w2=1.0f-m_rand.GetFloat(0.5f);
							// The rotation runs from 0 to 6π over the life, which is three full
							// turns.
							ptcl.w3=0;
							ptcl.w4=6*3.1415926535897932384626433832795f;
						}
					}
					// The interval is 30 plus a symmetric random amount, held to at least 1 frame
					// so the while loop always ends.
					float s=30+m_rand.GetFloatSymmetry(20);
					m_emit_frame+=(s>=1)?s:1;
				}
			}
		}

		// lifecycle
		UpdateLife(elapsed_frame);
	}
	void UpdateLife(float elapsed_frame)
	{
		// impl lifecycle
		Vector3 parent_pos,parent_scale,w,dir,d;
		Quaternion parent_rot;
		rymMatrix3x3 parent_mtx;
		bool valid_scale=GetTRS(out parent_pos,out parent_rot,out parent_scale,out parent_mtx,out w,out dir,out d);
		bool update_trans=elapsed_frame>0;

		Vector2 v0=new Vector2(0,0),v1=new Vector2(1,1);
		Vector2 uv0=new Vector2(),uv1=new Vector2();
		
		//=========================================================
		// work
		//=========================================================
		Color real_color=m_plug.real_color;
		Color target_color;
		target_color=new Color();
		m_update_color=true;
		target_color.a=real_color.a;
		Vector3 omni_cam,omni_left;
		// Rot2Vec turns the camera rotation into two axes, so every quad faces the camera.
		Quaternion omni_rot=rymFXObject._cam_rot*new Quaternion(0, 0, 0, 1);
		Rot2Vec(out omni_cam,out omni_left,ref omni_rot);
		Vector3 pr=new Vector3(1,1,1);

		Vector2[]		uvs=m_uvs;
		Color[]			colors=m_colors;
		foreach(Block block in m_blocks)
		{
			if(block==null)
			{
				break;
			}
			if(block.use_count<=0)
			{
				continue;
			}
			int rest=block.use_count;
			for(int block_n=15;block_n>=0;--block_n)
			{
				Ptcl ptcl=block.ptcls[block_n];
				if(ptcl.frame==float.MaxValue){
					continue;
				}
				int top	 =block.idx_top+(block_n<<2);
				float t,frame;
				// update life & reset at life finish
				if(update_trans){
					if(ptcl.frame>=0){
						frame=elapsed_frame;
						ptcl.frame+=frame;
					}else{
						frame=-ptcl.frame;
						ptcl.frame=frame;
					}
					// Past 60 frames the particle is freed at once, without a final drawn frame.
					if(ptcl.frame>60){
						ClearVtx(top);
						ptcl.frame=float.MaxValue;
						--block.use_count;
						--m_active_num;

						if(--rest==0){break;}
						continue;
					}
					t=ptcl.frame;
					// t is age divided by 60, so it runs from 0 to 1.
					t=t*0.016666668f;

					// Speed rises linearly from 2 at birth to 10 units per frame at the end of
					// life.
					float speed=2.0f + 8.0f*t;			// velocity
					frame=speed*frame;
					ptcl.pos.x+=ptcl.speed.x*frame;
					ptcl.pos.y+=ptcl.speed.y*frame;
					ptcl.pos.z+=ptcl.speed.z*frame;
				}else{
					t=ptcl.frame;
					t=t*0.016666668f;
				}

				dir=omni_cam;
				d=omni_left;
				float t2,t3;
				t2=t;
				t2*=t2;
				// Size grows with the square of age: the factor goes 0.1 → 4.0, so quads go 5 →
				// 200 units; at t = 0.5 it is 53.75.
				t3=0.1f+3.9f*t2;
				t2=0.1f+3.9f*t2;
				pr.x=50*t3;
				pr.y=50*t2;
				
				float rr,rg,rb;
				rr=ptcl.w0;
				rg=ptcl.w1;
				rb=ptcl.w2;
				target_color.r=real_color.r*rr;
				target_color.g=real_color.g*rg;
				target_color.b=real_color.b*rb;

				// Every quad maps the full 0–1 texture range before rotation.
				uv0.x=v0.x;
				uv1.x=v1.x;
				uv0.y=v0.y;
				uv1.y=v1.y;

				if(valid_scale)
				{
					w.x=ptcl.pos.x*parent_scale.x;
					w.y=ptcl.pos.y*parent_scale.y;
					w.z=ptcl.pos.z*parent_scale.z;
				}else{
					w=ptcl.pos;
				}
				parent_mtx.GetRotate(out w,ref w);		// lokal2parent
				w.x+=parent_pos.x;
				w.y+=parent_pos.y;
				w.z+=parent_pos.z;

				// Adding and then removing parent_pos leaves the scaled, rotated local offset that
				// the vertices use.
				w.x-=parent_pos.x;
				w.y-=parent_pos.y;
				w.z-=parent_pos.z;

				var factor_x=pr.x*parent_scale.x;
				var factor_y=pr.y*parent_scale.y;
				dir.x=dir.x*factor_x;
				dir.y=dir.y*factor_x;
				dir.z=dir.z*factor_x;
				d.x=d.x*factor_y;
				d.y=d.y*factor_y;
				d.z=d.z*factor_y;
				SetVtxPos(top,ref w,ref dir,ref d);

				float m_rot;
				// Example: halfway through the life, t = 0.5, the rotation is 3π.
				m_rot=ptcl.w3+(ptcl.w4-ptcl.w3)*t;
				
				// The angle is negated before it rotates the UVs.
				SetVtxUVRot(
					uvs,
					top,
					-m_rot,
					ref uv0,
					ref uv1
				);
				SetVtxColor(colors,top,ref target_color);
				if(--rest==0){break;}
			}
		}
	}
	class Ptcl{
		public float	frame=float.MaxValue;
		public Vector3	pos;
		public Vector3	init_pos;
		public Vector3	speed;
		public float	w0;
		public float	w1;
		public float	w2;
		public float	w3;
		public float	w4;
	};
	class Block{
		public Block(int idx){
			idx_top=idx;
			for(var i=0;i<16;++i){
				ptcls[i]=new Ptcl();
			}
		}
		public int	use_count;
		public int	idx_top;
		public Ptcl[]ptcls=new Ptcl[16];
	}
}

/// <summary>
/// Mirrors p2 with the emission angle negated and base index 5; timing, growth, colour and spin are
/// the same.
/// </summary>
class EeL_slot_bg_light_01p3 : rymFXParticle2Base {
	Block[] m_blocks=new Block[1];
	public
	EeL_slot_bg_light_01p3()
		:base(5)
	{
	}
	/*
	any initialize to do for use.
	*/
	public 
	override
	void Init()
	{
		m_max_ptcl_num=6;
		Vector2[] uv={default(Vector2),default(Vector2),default(Vector2),default(Vector2)};
		InitMesh(
			16,
			new Color(1,1,1,	1)*m_plug.real_color,
			uv
		);
		for(int i=0;i<1;++i)
		{
			Block block=new Block(i*64
				);
			m_blocks[i]=block;
		}
	}
	/*
	do the frame update here. this function is proced after Update of script,
	and does NOT affect the timeline because it MUST NOT be called if player
	is paused.
	*/
	public 
	override
	void Update(Camera camera,float elapsed_frame)
	{
		UpdateImpl(elapsed_frame,m_fx.GetCurFrame(),true);
		m_mesh.vertices=m_verts;
		m_mesh.uv=m_uvs;
	}
	void UpdateImpl(float elapsed_frame,float cur_frame,bool enable_skip)
	{
		float frame=cur_frame-m_plug.start;
		bool cur_enable=m_plug.IsEnable(cur_frame);
		// emit . enable_emit is false if apply child options
		if(cur_enable && CanEmit())
		{
			m_emit_frame-=elapsed_frame;
			if(m_emit_frame<=0)
			{
				Vector3 root_pos=m_plug.transform.position;
				while(m_emit_frame<=0)
				{
					// update for each ptcl
					float cycle_frame=frame%m_plug.frame_num;
					float frame_ratio=cycle_frame/m_plug.frame_num;
					float life=-m_emit_frame;
					if(life<=60)
					{
						Ptcl ptcl=null;
						int remain=m_find_x;
						int idx=m_find_y;
						int loop=16;
						while(loop>0){
							Block block=m_blocks[idx];
							while(remain < 16)
							{
								if(block.ptcls[remain].frame==float.MaxValue){
									ptcl=block.ptcls[remain];
									++block.use_count;
									++m_active_num;
									m_find_x=remain+1;
									m_find_y=idx;
									loop=0;
									break;
								}
								++remain;
								--loop;
							}
							remain=0;
							if(++idx>=1){
								idx=0;
							}
						}
						m_find_x=remain;
						m_find_y=idx;
						if(ptcl!=null){
							ptcl.frame=-life;
							ptcl.init_pos=root_pos;
							// A negative angle term puts this emitter's particles on the side
							// opposite p2's.
							float speed=m_rand.GetFloat(-0.1745329238474369f)	-1.48352986419518385277345461f;	// PI/17.999992
							ptcl.pos.x=rymSinCos.Sin(speed)*150.0f;
							ptcl.pos.y=rymSinCos.Cos(speed)*500.0f;
							ptcl.pos.z=0;
							ptcl.speed=ptcl.pos;
							ptcl.speed.Normalize();
							ptcl.w0=1.0f-m_rand.GetFloat(0.5f);
							ptcl.w1=1.0f-m_rand.GetFloat(0.5f);
							ptcl.w2=1.0f-m_rand.GetFloat(0.5f);
							ptcl.w3=0;
							ptcl.w4=6*3.1415926535897932384626433832795f;
						}
					}
					// As in p2, the interval has a floor of 1 frame so the emission loop
					// terminates.
					float s=30+m_rand.GetFloatSymmetry(20);
					m_emit_frame+=(s>=1)?s:1;
				}
			}
		}

		// lifecycle
		UpdateLife(elapsed_frame);
	}
	void UpdateLife(float elapsed_frame)
	{
		// impl lifecycle
		Vector3 parent_pos,parent_scale,w,dir,d;
		Quaternion parent_rot;
		rymMatrix3x3 parent_mtx;
		bool valid_scale=GetTRS(out parent_pos,out parent_rot,out parent_scale,out parent_mtx,out w,out dir,out d);
		bool update_trans=elapsed_frame>0;

		Vector2 v0=new Vector2(0,0),v1=new Vector2(1,1);
		Vector2 uv0=new Vector2(),uv1=new Vector2();
		
		//=========================================================
		// work
		//=========================================================
		Color real_color=m_plug.real_color;
		Color target_color;
		target_color=new Color();
		m_update_color=true;
		target_color.a=real_color.a;
		Vector3 omni_cam,omni_left;
		Quaternion omni_rot=rymFXObject._cam_rot*new Quaternion(0, 0, 0, 1);
		Rot2Vec(out omni_cam,out omni_left,ref omni_rot);
		Vector3 pr=new Vector3(1,1,1);

		Vector2[]		uvs=m_uvs;
		Color[]			colors=m_colors;
		foreach(Block block in m_blocks)
		{
			if(block==null)
			{
				break;
			}
			if(block.use_count<=0)
			{
				continue;
			}
			int rest=block.use_count;
			for(int block_n=15;block_n>=0;--block_n)
			{
				Ptcl ptcl=block.ptcls[block_n];
				if(ptcl.frame==float.MaxValue){
					continue;
				}
				int top	 =block.idx_top+(block_n<<2);
				float t,frame;
				// update life & reset at life finish
				if(update_trans){
					if(ptcl.frame>=0){
						frame=elapsed_frame;
						ptcl.frame+=frame;
					}else{
						frame=-ptcl.frame;
						ptcl.frame=frame;
					}
					// Particles are freed on the frame their age passes 60.
					if(ptcl.frame>60){
						ClearVtx(top);
						ptcl.frame=float.MaxValue;
						--block.use_count;
						--m_active_num;
						
						if(--rest==0){break;}
						continue;
					}
					t=ptcl.frame;
					t=t*0.016666668f;

					// Accelerates from 2 to 10 units per frame as t goes from 0 to 1.
					float speed=2.0f + 8.0f*t;			// velocity
					frame=speed*frame;
					ptcl.pos.x+=ptcl.speed.x*frame;
					ptcl.pos.y+=ptcl.speed.y*frame;
					ptcl.pos.z+=ptcl.speed.z*frame;
				}else{
					t=ptcl.frame;
					t=t*0.016666668f;
				}

				dir=omni_cam;
				d=omni_left;
				float t2,t3;
				t2=t;
				t2*=t2;
				// Both axes use the same growth curve, so quads stay square.
				t3=0.1f+3.9f*t2;
				t2=0.1f+3.9f*t2;
				pr.x=50*t3;
				pr.y=50*t2;
				
				float rr,rg,rb;
				rr=ptcl.w0;
				rg=ptcl.w1;
				rb=ptcl.w2;
				target_color.r=real_color.r*rr;
				target_color.g=real_color.g*rg;
				target_color.b=real_color.b*rb;

				uv0.x=v0.x;
				uv1.x=v1.x;
				uv0.y=v0.y;
				uv1.y=v1.y;

				if(valid_scale)
				{
					w.x=ptcl.pos.x*parent_scale.x;
					w.y=ptcl.pos.y*parent_scale.y;
					w.z=ptcl.pos.z*parent_scale.z;
				}else{
					w=ptcl.pos;
				}
				parent_mtx.GetRotate(out w,ref w);		// lokal2parent
				w.x+=parent_pos.x;
				w.y+=parent_pos.y;
				w.z+=parent_pos.z;

				w.x-=parent_pos.x;
				w.y-=parent_pos.y;
				w.z-=parent_pos.z;

				var factor_x=pr.x*parent_scale.x;
				var factor_y=pr.y*parent_scale.y;
				dir.x=dir.x*factor_x;
				dir.y=dir.y*factor_x;
				dir.z=dir.z*factor_x;
				d.x=d.x*factor_y;
				d.y=d.y*factor_y;
				d.z=d.z*factor_y;
				SetVtxPos(top,ref w,ref dir,ref d);

				float m_rot;
				// The rotation lerps from w3 to w4, three turns over the life.
				m_rot=ptcl.w3+(ptcl.w4-ptcl.w3)*t;
				
				SetVtxUVRot(
					uvs,
					top,
					-m_rot,
					ref uv0,
					ref uv1
				);
				SetVtxColor(colors,top,ref target_color);
				if(--rest==0){break;}
			}
		}
	}
	class Ptcl{
		public float	frame=float.MaxValue;
		public Vector3	pos;
		public Vector3	init_pos;
		public Vector3	speed;
		public float	w0;
		public float	w1;
		public float	w2;
		public float	w3;
		public float	w4;
	};
	class Block{
		public Block(int idx){
			idx_top=idx;
			for(var i=0;i<16;++i){
				ptcls[i]=new Ptcl();
			}
		}
		public int	use_count;
		public int	idx_top;
		public Ptcl[]ptcls=new Ptcl[16];
	}
}

/// <summary>
/// Lists the component in the Unity Add Component menu under the EeL folder.
/// </summary>
[AddComponentMenu("EeL/EeL_slot_light1_01")]
public class EeL_slot_light1_01 : rymFXScript {
	/// <summary>
	/// An encoded setup string that IS passes unchanged to _init.
	/// </summary>
	private static string B="BAMAAwADMQADMQACNQACNQACNQACNQAHZWZfbGlnaHRfYQCAgIA8AAAAHgAAADwAAAABAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwQAAAAAAAAAgD8BAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAACpDAAAqQwAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAKsMAACpDAAAAAOAuAQCoLwEAAAAAABZOAAAQJwAAAAAAPwAAgD8AAAAAAAAAAPgqAQBcKwAAAAAgQwAAgkIAAAAA4C4BAKgvAgAAAAAAFk4AABAnAAAAAAA/AACAPwAAAAAAAAAA+CoBAFwrAAAAACDDAACCQgAAAADgLgEAqC8DAAAAAAAWTgAAFk4AALBPAAAwdQAA";
	protected override void IS(){
		_init(B);
	}
	/// <summary>
	/// Maps the indices 0 to 3 to new effect objects; the object array o is not used.
	/// </summary>
	protected override rymFXObject O(int i,object[] o){
		switch(i){

					case 0:{return new EeL_slot_light1_01p0();}
					case 1:{return new EeL_slot_light1_01p1();}
					case 2:{return new EeL_slot_light1_01p2();}
					case 3:{return new EeL_slot_light1_01p3();}
 // Any other index yields null.
 default:break;}return null;}
	public override uint GetStamp(){
		return 2014071712; // YYYYMMDDxx
	}
	/// <summary>
	/// Returns the same name used in the component menu path.
	/// </summary>
	public override string GetName(){
		return "EeL_slot_light1_01";
	}
}
}
