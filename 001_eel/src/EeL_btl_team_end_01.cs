/*
 * Drives a Unity particle effect with two identical particle classes. The component class passes a
 * packed data string to the rymFXScript base through IS and creates part objects by index through
 * O. Each particle class keeps 16 quad slots in one block. Its public Update calls Calc with the
 * effect's current frame. Calc can remap time so the part's first frame covers 40 frames, emits
 * one particle every 8 frames into free slots, and then calls the private Update. The private
 * Update ages each live particle, moves it along local x, recomputes its width and alpha from its
 * age, and writes four vertices per particle.
 */
using UnityEngine;
using rhyme;

namespace eel {
/// <summary>
/// Component exposed in Unity's Add Component menu; all of its behaviour comes from the data string
/// and the part objects built by O.
/// </summary>
[AddComponentMenu("EeL/EeL_btl_team_end_01")]
public class EeL_btl_team_end_01 : rymFXScript {

	/// <summary>
	/// Packed effect description passed unchanged to _init; the string pieces are joined with +
	/// into one constant value.
	/// </summary>
	static string Data =
		"FAQABAADAAQABAAEAAQABAAEAAMABAAEAAQABAADNwADAAMAAwADAAMAAjEAAjEAAjEAAjEAAjEAA" +
		"jEAAjEAAjEAAjEAAjEAAjEAAjEAAjEAAjEAAjEAAjEAAjEAAjFfMgCPjwdlZl90aXJlX2EAgAdlZl9" +
		"0aXJlAIKCgoKAgIKCgoKCB2VmX3Ntb2tlX2EAB2VmX3RleHRfZACPB2VmX3RleHRfagCRj7QAAAC0AA" +
		"AAtAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAADgAAAP////8AAAAAAAABABAnCQAAAAAAAACAPwAAAAAA" +
		"AAAAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAAB6QxAnAwAAAAAAAACAPwAAAA" +
		"AAAAAA+CoCAMArAAADAAAAAAAAAAAAQD8AAIA/AABwwgAAAAAAAAAAAABwwgAAAAAAAAAAAAAWxAAA" +
		"AAAAAAAA3isAAAMAAAAAAAAAzcxMPgAAgD8AAIA/AACAPwAAgD8AAAAAAACAPwAAgD8AAIA/AACAPw" +
		"AAgD8AAIA/AACAPwAAgD/gLgEARC8AAAAAAAAAAAAAAAAAAAAAAEMAAABDAAAAAAAAAAAAAAAAAAAA" +
		"AAAAAAAAAAAAAACAPwAAgD8QJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAACgwwAAAAAAAAAA4C" +
		"4BAEQvAAABAAAAAAAAAAEBAAAAAABEAAAAQwAAAAAAAAAAAAAAAAAAAABvEoM6AAAAAArXIzwAAIA/" +
		"Fk4AABAnAAAAAAAAAAAAPwAAAAAAAAAA+CoCAFwrAAAAAADEAAAAAAAAAADeKwAABAAAAAAAAAAAAA" +
		"A/XI8CPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAAAAA" +
		"AIA/AACAPwAAgD8AAAAA4C4BAKgvAAAAAAAAFk4AABAnBAAAAIA+AACAPwAAAAAAAAAAECcAAAAAAA" +
		"AAAIA/AAAAAAAAAAD4KgMAXCsAAAAAyMMAAAAAAAAAAGYrAAAAAAAAAAAAANsPyT96KwAAAACAPwAA" +
		"gD8AAIA/AABAP+AuAQBELwAAAwAAAAAAAAABAQAAAAC0QgAA8EIAAAAAAAAAAAAAAAAAAAAAAAAAAA" +
		"AAAAAAAIA/AACAPxZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAwBcKwAAAACMwwAAAAAAAAAAZisA" +
		"AAAAAAAAAAAA2w/JP3orAAAAAIA/AACAPwAAgD8AAEA/4C4BAEQvAAAEAAAAAAAAAAEBAAAAALRCAA" +
		"DwQgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgD8AAIA/Fk4AABAnAAAAAAAAAACAPwAAAAAAAAAA" +
		"+CoDAFwrAAAAACDDAAAAAAAAAABmKwAAAAAAAAAAAADbD8k/eisAAAAAgD8AAIA/AACAPwAAQD/gLg" +
		"EARC8AAAUAAAAAAAAAAQEAAAAAtEIAAPBCAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAPwAAgD8W" +
		"TgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgMAXCsAAAAAIMIAAAAAAAAAAGYrAAAAAAAAAAAAANsPyT" +
		"96KwAAAACAPwAAgD8AAIA/MzOzPuAuAQBELwAABgAAAAAAAAABAQAAAAC0QgAA8EIAAAAAAAAAAAAA" +
		"AAAAAAAAAAAAAAAAAAAAAIA/AACAPxZOAAAWTgAAFk4AABAnAQAAAAAAAACAPwAAAAAAAAAA+CoBAG" +
		"YrAAAAAAAAAAAAANsPSUAQJwMAAAAAAAAAgD8AAAAAAAAAAPgqAgDAKwAAAwAAAAAAAAAAAEA/AACA" +
		"PwAAcMIAAAAAAAAAAAAAcMIAAAAAAAAAAAAAFsQAAAAAAAAAAN4rAAADAAAAAAAAAM3MTD4AAIA/AA" +
		"CAPwAAgD8AAIA/AAAAAAAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/4C4BAEQvAAAHAAAA" +
		"AAAAAAAAAAAAAABDAAAAQwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgD8AAIA/ECcAAAAAAAAAAI" +
		"A/AAAAAAAAAAD4KgEAXCsAAAAAoMMAAAAAAAAAAOAuAQBELwAACAAAAAAAAAABAQAAAAAARAAAAEMA" +
		"AAAAAAAAAAAAAAAAAAAAbxKDOgAAAAAK1yM8AACAPxZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAg" +
		"BcKwAAAAAAxAAAAAAAAAAA3isAAAQAAAAAAAAAAAAAP1yPAj8AAIA/AACAPwAAgD8AAIA/AACAPwAA" +
		"gD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAAAAAACAPwAAgD8AAIA/AAAAAOAuAQCoLwEAAAAAAB" +
		"ZOAAAQJwQAAACAPgAAgD8AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoDAFwrAAAAAMjDAAAA" +
		"AAAAAABmKwAAAAAAAAAAAADbD8k/eisAAAAAgD8AAIA/AACAPwAAQD/gLgEARC8AAAoAAAAAAAAAAQ" +
		"EAAAAAtEIAAPBCAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAPwAAgD8WTgAAECcAAAAAAAAAAIA/" +
		"AAAAAAAAAAD4KgMAXCsAAAAAjMMAAAAAAAAAAGYrAAAAAAAAAAAAANsPyT96KwAAAACAPwAAgD8AAI" +
		"A/AABAP+AuAQBELwAACwAAAAAAAAABAQAAAAC0QgAA8EIAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA" +
		"AIA/AACAPxZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAwBcKwAAAAAgwwAAAAAAAAAAZisAAAAAAA" +
		"AAAAAA2w/JP3orAAAAAIA/AACAPwAAgD8AAEA/4C4BAEQvAAAMAAAAAAAAAAEBAAAAALRCAADwQgAA" +
		"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgD8AAIA/Fk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoDAF" +
		"wrAAAAACDCAAAAAAAAAABmKwAAAAAAAAAAAADbD8k/eisAAAAAgD8AAIA/AACAPzMzsz7gLgEARC8A" +
		"AA0AAAAAAAAAAQEAAAAAtEIAAPBCAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAPwAAgD8WTgAAFk" +
		"4AABZOAAAWTgAAFk4AABAnAADpCjY9AAAAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAASEPgLgEA" +
		"qC8CAAAAAAAWTgAAECcFAAAAAAAAAIA/AAAAAAAAAAD4KgEA3isAAA0AAAAAAAAAzcxMPc3MzD2amR" +
		"k+zcxMPgAAgD6amZk+MzOzPs3MzD5mZuY+ZmYmP83MTD8AAIA/AACAP83MTD/NzMw+AACAPwAAQD8A" +
		"AAAAAAAAAAAAgD8AAIA/zcxMP83MzD4AAIA/AABAPwAAAAAAAAAAAACAPwAAgD/NzEw/zczMPgAAgD" +
		"8AAEA/AAAAAAAAAAAAAIA/AACAP83MTD/NzMw+AACAPwAAQD8AAAAAAAAAAAAAgD8AAIA/zcxMP83M" +
		"zD4AAIA/AABAPwAAAAAAAAAAAACAPwAAgD8AAAA/AAAAAAAAgD8AAIA/AAAAPwAAAAAAAIA/AABAPw" +
		"AAAAAAAAAAAAAAABAnAAAqjuM9AACAPwAAAAAAAAAA+CoBAFwrAAAAAHDDAAAAAAAAAADgLgEAqC8D" +
		"AAAAAAAWTgAAECcAAMGqKj4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAyMIAAAAAAAAAAOAuAQCoLwQAAA" +
		"AAABZOAAAQJwAAKo5jPgAAgD8AAAAAAAAAAPgqAQBcKwAAAABIQgAAAAAAAAAA4C4BAKgvBQAAAAAA" +
		"Fk4AABAnAADrOI4+AACAPwAAAAAAAAAA+CoBAFwrAAAAAD5DAAAAAAAAAADgLgEAqC8GAAAAAAAWTg" +
		"AAECcAAJ+qqj4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAlkMAAAAAAAAAAOAuAQCoLwcAAAAAABZOAAAW" +
		"TgAAECcAACqOYz4AAIA/AAAAAAAAAADIMgEALDMAAAAAAAABAAAAFk4AABAnAADrOI4+AACAPwAAAA" +
		"AAAAAAyDIBACwzAAABAAAAAQAAABZOAAAQJwAAn6qqPgAAgD8AAAAAAAAAAMgyAQAsMwAAAgAAAAEA" +
		"AAAWTgAAECcAAHYcxz4AAIA/AAAAAAAAAADIMgEALDMAAAMAAAABAAAAFk4AABAnAAAqjuM+AACAPw" +
		"AAAAAAAAAAyDIBACwzAAAEAAAAAQAAABZOAAAQJwAAAAAAPwAAgD8AAAAAAAAAAMgyAQAsMwAABQAA" +
		"AAEAAAAWTgAAFk4AALBPBgAAAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODAzAAABAAAAAQ" +
		"AAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODAzAAACAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYA" +
		"c2VfODAzAAADAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODAzAAAEAAAAAQAAAAAAAAAAAI" +
		"A/AAAAAAAAAAAMAAYAc2VfODAzAAAFAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODAwAAAw" +
		"dQAA";

	/// <summary>
	/// Hands Data to the base class's _init.
	/// </summary>
	protected override void IS()
	{
		_init(Data);
	}

	/// <summary>
	/// Maps a part index to a new part object; the object array argument is not read here.
	/// </summary>
	protected override rymFXObject O(int i, object[] o)
	{
		switch(i)
		{
			case 0: return new EeL_btl_team_end_01p0();
			case 1: return new EeL_btl_team_end_01p1();
			case 2: return new EeL_btl_team_end_01p2();
			case 3: return new EeL_btl_team_end_01p3();
			case 4: return new EeL_btl_team_end_01p4();
			case 5: return new EeL_btl_team_end_01p5();
			case 6: return new EeL_btl_team_end_01p6();
			case 7: return new EeL_btl_team_end_01p7();
		}
		// Any index outside 0 to 7 yields null.
		return null;
	}

	/// <summary>
	/// Returns a fixed number as is.
	/// </summary>
	public override uint GetStamp() { return 2014071712; }
	/// <summary>
	/// Returns the same text as the class name.
	/// </summary>
	public override string GetName() { return "EeL_btl_team_end_01"; }
}

/// <summary>
/// Particle part: each particle is one quad that starts at the emitter, shoots along local x with a
/// speed multiplier that falls off late in life, narrows, fades and is freed after 40 frames.
/// </summary>
class EeL_btl_team_end_01p0 : rymFXParticle2Base {

	/// <summary>
	/// One particle slot; a frame of float.MaxValue marks the slot as free, and a negative frame
	/// marks a newly emitted particle whose magnitude is its age at emission.
	/// </summary>
	class Ptcl
	{
		public float frame = float.MaxValue;
		public Vector3 pos;
		public Vector3 init_pos;
		public Vector3 speed;
	}

	/// <summary>
	/// Fixed group of 16 slots; use_count tracks live slots so Update can stop scanning early, and
	/// idx_top is the block's first vertex index.
	/// </summary>
	class Block
	{
		public int use_count = 0;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];

		public Block(int idx)
		{
			idx_top = idx;
			for(int i=0; i<16; i++) { ptcls[i] = new Ptcl(); }
		}
	}

	/// <summary>
	/// Only one block exists, so every slot search and wrap below stays on block 0.
	/// </summary>
	private Block[] m_blocks = new Block[1];

	public EeL_btl_team_end_01p0() : base(2) {}

	public override void Init()
	{
		// Starts true so Draw shows nothing until Calc's time remap passes part time 1.
		m_is_skip_calc_now = true;
		m_max_ptcl_num = 5;
		Vector2[] uvs = { new Vector2(-0.000000f,1.000000f),new Vector2(0.000000f,-0.000000f),new Vector2(1.000000f,1.000000f),new Vector2(1.000000f,0.000000f), };
		// The mesh holds 16 quads, one per slot, tinted by the plug's colour.
		InitMesh(16, new Color(1.000000f,1.000000f,1.000000f,1.000000f)* m_plug.real_color, uvs);
		for(int i=0; i<1; i++)
		{
			// Each block spans 64 vertices, 16 particles times 4 corners, so block i starts at
			// vertex i*64.
			m_blocks[i] = new Block(i*64);
		}
	}
	/// <summary>
	/// Emits new particles for this frame, then advances and lays out all live ones. With
	/// enable_skip it first remaps time and calls itself once with enable_skip false.
	/// </summary>
	private void Calc(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float time = cur_frame - m_plug.start;
		bool is_enable = m_plug.IsEnable(cur_frame);
		// The remap runs only for non-looped, enabled parts that moved forward. Plug time 0 to 1
		// is stretched to 0 to 40, and later times get +39, so after one real frame the part looks
		// a full lifetime old.
		if(enable_skip && (!m_looped) && is_enable && (elapsed_frame > 0))
		{
			float old_time = time - elapsed_frame;
			if(old_time >= 0)
			{
				// Example: time 1.5 with elapsed 1 gives old_time 0.5, mapped to 20, and now_time
				// 40.5, so the recursive call advances 20.5 frames. A negative old_time is left as
				// is.
				if(old_time < 1) { old_time = 40 * (old_time/1); }
				else { old_time += (-1+40); }
			}
			float now_time;
			if(time < 1) { now_time = 40 * (time/1); }
			else{ m_is_skip_calc_now = false; now_time = time -1+40; }
			// The recursive call passes the remapped delta and frame. Its result replaces this
			// call, so nothing below runs twice.
			Calc((now_time-old_time), m_plug.start + now_time, false); return;
		}
		if(is_enable && CanEmit())
		{
			m_emit_frame -= elapsed_frame;
			if(m_emit_frame <= 0)
			{
				Vector3 emit_pos = m_plug.transform.position;
				// m_emit_frame is a countdown. Each pass emits one particle and adds 8, so a large
				// elapsed_frame emits several particles in one call.
				for(; m_emit_frame <= 0; m_emit_frame += 8)
				{
					float total_frame = time;
					float total_time = total_frame / m_plug.frame_num;
					// c_time is how many frames ago this particle should have appeared. One
					// overdue by more than 40 frames would already be dead, so it is skipped.
					float c_time = (-m_emit_frame);
					if(c_time > 40) {continue;}
					Ptcl ptcl = null;
					int tmp_x = m_find_x;
					int tmp_y = m_find_y;
					// Checks at most 16 slots, starting at m_find_x and m_find_y and wrapping, so
					// a full block ends the search with ptcl still null.
					for(int count=16; count>0; )
					{
						Block block = m_blocks[tmp_y];
						for(; tmp_x < 16; tmp_x++, count--)
						{
							if(block.ptcls[tmp_x].frame == float.MaxValue)
							{
								ptcl = block.ptcls[tmp_x];
								block.use_count++;
								m_active_num++;
								m_find_x = tmp_x+1;
								m_find_y = tmp_y;
								count = 0;
								break;
							}
						}
						tmp_x = 0;
						tmp_y++; if(tmp_y>=1){tmp_y = 0;}
					}
					m_find_x = tmp_x;
					m_find_y = tmp_y;
					// With no free slot the emission is dropped, but the countdown still advances
					// by 8.
					if(ptcl == null) { continue; }
					// The negative frame carries the particle's age into Update, which applies
					// that age as its first step.
					ptcl.frame = -c_time;
					ptcl.init_pos = emit_pos;
					// The position is local to the emitter; base_pos is applied through GetTRS in
					// Update.
					ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
					// Every particle moves along local +x; the speed curve in Update scales how
					// far.
					ptcl.speed.x = 1.000000f;
					ptcl.speed.y = 0.000000f;
					ptcl.speed.z = 0.000000f;
				}
			}
		}
		Update(elapsed_frame);
	}

	/// <summary>
	/// Ages particles by elapsed_frame, frees those past 40 frames, and writes vertex positions and
	/// colours for the rest. A zero or negative elapsed_frame only redraws at the current age.
	/// </summary>
	private void Update(float elapsed_frame)
	{
		Vector3 base_pos,base_scale,bb_x,bb_y,bb_z;
		Quaternion base_rot;
		rymMatrix3x3 bb_rot;
		bool no_rotate = GetTRS(out base_pos, out base_rot, out base_scale, out bb_rot, out bb_x, out bb_y, out bb_z);
		bool do_update = elapsed_frame > 0;

		Color base_color = m_plug.real_color;
		Color c;
		c = new Color();
		// Setting this true makes update_color true below, so full RGBA is written every call.
		m_update_color = true;
		c.r = base_color.r; c.g = base_color.g; c.b = base_color.b;
		bool update_color = m_plug.update_color || m_update_color;
		Vector3 scale_dir_x = new Vector3(1,0,0);
		Vector3 scale_dir_y = new Vector3(0,1,0);
		Vector3 scale = new Vector3(1,1,1);
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		foreach(Block block in m_blocks)
		{
			if(block == null) break;
			if(block.use_count <= 0) continue;
			int use_count = block.use_count;
			// Scans slots from high to low and leaves the loop once use_count live particles have
			// been handled.
			for(int d=15; d>=0; d--)
			{
				Ptcl p = block.ptcls[d];
				if(p.frame == float.MaxValue) continue;
				// Each particle owns 4 consecutive vertices, so slot d starts at idx_top + 4*d.
				int idx = block.idx_top + (d<<2);
				float scale_sin,lapse,frame;
				if(do_update)
				{
					// A new particle (negative frame) jumps straight to its catch-up age, and that
					// age is also used as this step's lapse.
					if(p.frame >= 0) { lapse = elapsed_frame; p.frame += lapse; } else { lapse = -p.frame; p.frame = lapse; }
					// Past 40 frames the quad is cleared and the slot freed. The counters drop so
					// later emissions can reuse the slot.
					if(p.frame > 40) { ClearVtx(idx); p.frame = float.MaxValue; block.use_count--; m_active_num--; if(--use_count == 0) break; continue; }
					// scale_sin is the normalised age: frame 40 gives 1.
					frame = p.frame; scale_sin = frame * 0.025f;
					{float wk_f1 = scale_sin;
					float wk_f2;
					// The speed multiplier is 15 until age 0.6, then eases to 1 by t squared.
					// Example: frame 32 gives s 0.8, t 0.5, so 15 - 14*0.25 = 11.5 units per
					// frame.
					if(wk_f1 < 0.600000f) { wk_f1 *= (1/0.600000f); wk_f2 = 15.0f; }
					else{ wk_f1 = ((wk_f1-0.600000f)/0.400000f); wk_f1*=wk_f1; wk_f2 = 15.0f +(1.0f- 15.0f)*wk_f1; }
					lapse = wk_f2*lapse;}
					p.pos.x += (p.speed.x * lapse);
					p.pos.y += (p.speed.y * lapse);
					p.pos.z += (p.speed.z * lapse);
				}else{ frame = p.frame; scale_sin = frame * 0.025f;}
				Vector3 dir_x,dir_y;
				dir_x = scale_dir_x;
				dir_y = scale_dir_y;
				{float wk_f1 = scale_sin;
				float wk_f2;
				// The width stays 60 until age 0.6, then shrinks toward 60*0.05 = 3. At frame 32
				// it is 60*(1 - 0.95*0.25) = 45.75.
				if(wk_f1 < 0.600000f) { wk_f1 *= (1/0.600000f); wk_f2 = 1.0f; }
				else{ wk_f1 = ((wk_f1-0.600000f)/0.400000f); wk_f1*=wk_f1; wk_f2 = 1.0f +(0.050000f- 1.0f)*wk_f1; }
				scale.x = 60.000000f*wk_f2;
				}
				// The height is a constant 45, before base_scale is applied.
				scale.y = 45.000000f;
				{float wk_f1 = scale_sin;
				float wk_f2;
				// Alpha holds at 0.753425 until age 0.7, then eases out as 2t - t squared. At age
				// 0.85, t is 0.5, giving 0.753425*0.25, about 0.19, and at age 1 it is 0.
				if(wk_f1 < 0.700000f) { wk_f1 *= (1/0.700000f); wk_f1*=wk_f1; wk_f2 = 0.753425f; }
				else{ wk_f1 = ((wk_f1-0.700000f)/0.300000f); wk_f1 = -wk_f1*(wk_f1-2.0f); wk_f2 = 0.753425f +(0.000000f- 0.753425f)*wk_f1; }
				c.a = base_color.a* wk_f2;
				}
				Vector3 pos;
				// When GetTRS reports no rotation, the transform's scale is applied to the offset
				// here instead.
				if(no_rotate) { pos.x = p.pos.x * base_scale.x; pos.y = p.pos.y * base_scale.y; pos.z = p.pos.z * base_scale.z; }
				else{ pos = p.pos; }

				// Turns the local offset and the quad axes by the billboard rotation, so the quad
				// follows bb_rot.
				bb_rot.GetRotate(out pos,ref pos);

				Rot2Vec(ref dir_x,ref dir_y,ref bb_rot);
				pos.x += base_pos.x; pos.y += base_pos.y; pos.z += base_pos.z;

				pos.x -= base_pos.x; pos.y -= base_pos.y; pos.z -= base_pos.z;

				// The quad axes carry the size: the width scales dir_x, the height scales dir_y,
				// and both include the transform's scale.
				float scale_x = scale.x * base_scale.x;
				float scale_y = scale.y * base_scale.y;
				dir_x.x *= scale_x; dir_x.y *= scale_x; dir_x.z *= scale_x;
				dir_y.x *= scale_y; dir_y.y *= scale_y; dir_y.z *= scale_y;
				SetVtxPos(idx, ref pos, ref dir_x, ref dir_y);
				if(update_color)
				{
					SetVtxColor(colors, idx, ref c);
				}else
				{
					SetVtxAlpha(colors, idx, ref c);
				}

				// Stops once every live particle in the block has been written.
				if(--use_count == 0) break;
			}
		}
	}

	public override void Draw(Camera camera)
	{
		// Until the first remap finishes, a non-looped part is not drawn, which hides the
		// one-frame catch-up.
		if((!m_looped) && (m_is_skip_calc_now)) {return;}
		base.Draw(camera);
	}

	public override void Update (UnityEngine.Camera camera, float elapsed_frame)
	{
		// Runs the simulation at the effect's current frame with the time remap enabled, then
		// uploads the rewritten vertices to the mesh.
		Calc(elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
	}
}

/// <summary>
/// Same particle behaviour as the class above: same slots, 40-frame life, 8-frame emission
/// interval, speed, width and alpha curves. Only the base constructor argument differs.
/// </summary>
class EeL_btl_team_end_01p1 : rymFXParticle2Base {

	class Ptcl
	{
		public float frame = float.MaxValue;
		public Vector3 pos;
		public Vector3 init_pos;
		public Vector3 speed;
	}

	class Block
	{
		public int use_count = 0;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];

		public Block(int idx)
		{
			idx_top = idx;
			for(int i=0; i<16; i++) { ptcls[i] = new Ptcl(); }
		}
	}

	private Block[] m_blocks = new Block[1];

	/// <summary>
	/// The base constructor receives 9 here instead of 2; nothing else in this class differs.
	/// </summary>
	public EeL_btl_team_end_01p1() : base(9) {}

	public override void Init()
	{
		m_is_skip_calc_now = true;
		m_max_ptcl_num = 5;
		Vector2[] uvs = { new Vector2(-0.000000f,1.000000f),new Vector2(0.000000f,-0.000000f),new Vector2(1.000000f,1.000000f),new Vector2(1.000000f,0.000000f), };
		InitMesh(16, new Color(1.000000f,1.000000f,1.000000f,1.000000f)* m_plug.real_color, uvs);
		for(int i=0; i<1; i++)
		{
			m_blocks[i] = new Block(i*64);
		}
	}
	private void Calc(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float time = cur_frame - m_plug.start;
		bool is_enable = m_plug.IsEnable(cur_frame);
		// Example of the remap: a first call at time 0.25 with elapsed 0.25 gives old_time 0 and
		// now_time 10, so the inner call simulates 10 frames.
		if(enable_skip && (!m_looped) && is_enable && (elapsed_frame > 0))
		{
			float old_time = time - elapsed_frame;
			if(old_time >= 0)
			{
				if(old_time < 1) { old_time = 40 * (old_time/1); }
				else { old_time += (-1+40); }
			}
			float now_time;
			if(time < 1) { now_time = 40 * (time/1); }
			else{ m_is_skip_calc_now = false; now_time = time -1+40; }
			Calc((now_time-old_time), m_plug.start + now_time, false); return;
		}
		if(is_enable && CanEmit())
		{
			m_emit_frame -= elapsed_frame;
			if(m_emit_frame <= 0)
			{
				Vector3 emit_pos = m_plug.transform.position;
				for(; m_emit_frame <= 0; m_emit_frame += 8)
				{
					float total_frame = time;
					float total_time = total_frame / m_plug.frame_num;
					float c_time = (-m_emit_frame);
					// With 8-frame spacing, at most five pending emissions can be under 40 frames
					// old, and older ones are discarded.
					if(c_time > 40) {continue;}
					Ptcl ptcl = null;
					int tmp_x = m_find_x;
					int tmp_y = m_find_y;
					for(int count=16; count>0; )
					{
						Block block = m_blocks[tmp_y];
						for(; tmp_x < 16; tmp_x++, count--)
						{
							if(block.ptcls[tmp_x].frame == float.MaxValue)
							{
								ptcl = block.ptcls[tmp_x];
								block.use_count++;
								m_active_num++;
								m_find_x = tmp_x+1;
								m_find_y = tmp_y;
								count = 0;
								break;
							}
						}
						tmp_x = 0;
						// The wrap keeps tmp_y at 0 because m_blocks has one entry.
						tmp_y++; if(tmp_y>=1){tmp_y = 0;}
					}
					m_find_x = tmp_x;
					m_find_y = tmp_y;
					if(ptcl == null) { continue; }
					// Any overdue time is stored negated and consumed on the next Update.
					ptcl.frame = -c_time;
					ptcl.init_pos = emit_pos;
					ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
					ptcl.speed.x = 1.000000f;
					ptcl.speed.y = 0.000000f;
					ptcl.speed.z = 0.000000f;
				}
			}
		}
		Update(elapsed_frame);
	}

	private void Update(float elapsed_frame)
	{
		Vector3 base_pos,base_scale,bb_x,bb_y,bb_z;
		Quaternion base_rot;
		rymMatrix3x3 bb_rot;
		bool no_rotate = GetTRS(out base_pos, out base_rot, out base_scale, out bb_rot, out bb_x, out bb_y, out bb_z);
		bool do_update = elapsed_frame > 0;

		Color base_color = m_plug.real_color;
		Color c;
		c = new Color();
		m_update_color = true;
		c.r = base_color.r; c.g = base_color.g; c.b = base_color.b;
		bool update_color = m_plug.update_color || m_update_color;
		Vector3 scale_dir_x = new Vector3(1,0,0);
		Vector3 scale_dir_y = new Vector3(0,1,0);
		Vector3 scale = new Vector3(1,1,1);
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		foreach(Block block in m_blocks)
		{
			if(block == null) break;
			if(block.use_count <= 0) continue;
			int use_count = block.use_count;
			for(int d=15; d>=0; d--)
			{
				Ptcl p = block.ptcls[d];
				if(p.frame == float.MaxValue) continue;
				int idx = block.idx_top + (d<<2);
				float scale_sin,lapse,frame;
				if(do_update)
				{
					if(p.frame >= 0) { lapse = elapsed_frame; p.frame += lapse; } else { lapse = -p.frame; p.frame = lapse; }
					// Clearing the vertices hides the quad at once; the slot stays free until a
					// later emission finds it.
					if(p.frame > 40) { ClearVtx(idx); p.frame = float.MaxValue; block.use_count--; m_active_num--; if(--use_count == 0) break; continue; }
					frame = p.frame; scale_sin = frame * 0.025f;
					{float wk_f1 = scale_sin;
					float wk_f2;
					if(wk_f1 < 0.600000f) { wk_f1 *= (1/0.600000f); wk_f2 = 15.0f; }
					else{ wk_f1 = ((wk_f1-0.600000f)/0.400000f); wk_f1*=wk_f1; wk_f2 = 15.0f +(1.0f- 15.0f)*wk_f1; }
					// The multiplier scales this step's lapse, so a catch-up step for a new
					// particle also uses the curve value at its age.
					lapse = wk_f2*lapse;}
					p.pos.x += (p.speed.x * lapse);
					p.pos.y += (p.speed.y * lapse);
					p.pos.z += (p.speed.z * lapse);
				}else{ frame = p.frame; scale_sin = frame * 0.025f;}
				Vector3 dir_x,dir_y;
				dir_x = scale_dir_x;
				dir_y = scale_dir_y;
				{float wk_f1 = scale_sin;
				float wk_f2;
				if(wk_f1 < 0.600000f) { wk_f1 *= (1/0.600000f); wk_f2 = 1.0f; }
				else{ wk_f1 = ((wk_f1-0.600000f)/0.400000f); wk_f1*=wk_f1; wk_f2 = 1.0f +(0.050000f- 1.0f)*wk_f1; }
				scale.x = 60.000000f*wk_f2;
				}
				scale.y = 45.000000f;
				{float wk_f1 = scale_sin;
				float wk_f2;
				// At age 0.7 alpha is still 0.753425; at age 0.9, t is 2/3, the ease gives 8/9,
				// and alpha is about 0.084.
				if(wk_f1 < 0.700000f) { wk_f1 *= (1/0.700000f); wk_f1*=wk_f1; wk_f2 = 0.753425f; }
				else{ wk_f1 = ((wk_f1-0.700000f)/0.300000f); wk_f1 = -wk_f1*(wk_f1-2.0f); wk_f2 = 0.753425f +(0.000000f- 0.753425f)*wk_f1; }
				c.a = base_color.a* wk_f2;
				}
				Vector3 pos;
				if(no_rotate) { pos.x = p.pos.x * base_scale.x; pos.y = p.pos.y * base_scale.y; pos.z = p.pos.z * base_scale.z; }
				else{ pos = p.pos; }

				bb_rot.GetRotate(out pos,ref pos);

				Rot2Vec(ref dir_x,ref dir_y,ref bb_rot);
				pos.x += base_pos.x; pos.y += base_pos.y; pos.z += base_pos.z;

				pos.x -= base_pos.x; pos.y -= base_pos.y; pos.z -= base_pos.z;

				float scale_x = scale.x * base_scale.x;
				float scale_y = scale.y * base_scale.y;
				dir_x.x *= scale_x; dir_x.y *= scale_x; dir_x.z *= scale_x;
				dir_y.x *= scale_y; dir_y.y *= scale_y; dir_y.z *= scale_y;
				SetVtxPos(idx, ref pos, ref dir_x, ref dir_y);
				if(update_color)
				{
					SetVtxColor(colors, idx, ref c);
				}else
				{
					SetVtxAlpha(colors, idx, ref c);
				}

				if(--use_count == 0) break;
			}
		}
	}

	public override void Draw(Camera camera)
	{
		// This part is likewise hidden before its remap completes unless the effect loops.
		if((!m_looped) && (m_is_skip_calc_now)) {return;}
		base.Draw(camera);
	}

	public override void Update (UnityEngine.Camera camera, float elapsed_frame)
	{
		// The vertex upload must follow Calc, since Calc is where m_verts is rewritten through
		// SetVtxPos.
		Calc(elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
	}
}

}
