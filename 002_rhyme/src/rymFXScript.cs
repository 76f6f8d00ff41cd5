using UnityEngine;

using System;
using System.Collections.Generic;
using System.Text;

namespace rhyme {
	/// <summary>
	/// Base of the generated effect components. IS() hands _init the effect description (Base64),
	/// which fills zenderiaFX's settings, the name lists, the sounds and the plug tree; O() builds
	/// the scripted objects.
	/// </summary>
	public abstract class rymFXScript : zenderiaFX {
		private string[] m_object_names;
		private string[] m_shader_names;
		private string[] m_texture_names;
		private zenderiaFXSoundInfo[] m_sound_infos;

		// The description being read.
		private byte[] m_data;
		private int m_pos;
		// Sound triggers met in the nodes: sound index and frame.
		private List<int> m_trigger_sounds = new List<int>();
		private List<float> m_trigger_frames = new List<float>();

		protected rymFXScript() {
			// The effect comes from its description: zenderiaFX takes the script path (IS).
			m_script = true;
		}

		public override string[] GetObjectNames() {
			return m_object_names;
		}
		public override string[] GetShaderNames() {
			return m_shader_names;
		}
		public override string[] GetTextureNames() {
			return m_texture_names;
		}
		public override zenderiaFXSoundInfo[] GetSoundInfos() {
			return m_sound_infos;
		}
		public zenderiaFXPlug[] GetPlugs() {
			return m_plugs;
		}

		// Builds scripted object i; o holds its child objects, built first.
		protected virtual rymFXObject O(int i, object[] o) {
			return null;
		}

		/// <summary>
		/// Reads the whole description; throws FormatException when it breaks off or bytes are
		/// left over. Then runs zenderiaFX.IS.
		/// </summary>
		protected void _init(string data) {
			m_data = Convert.FromBase64String(data);
			m_pos = 0;
			m_trigger_sounds.Clear();
			m_trigger_frames.Clear();

			int num = U8();
			m_object_names = Names(num);
			m_shader_names = Names(num);
			m_texture_names = Names(num);
			m_end_frame = I32();
			m_loop_top_frame = I32();
			m_loop_last_frame = I32();
			int mode = I32();
			m_loop = (mode & 1) != 0;
			m_plug_end_wait = (mode & 2) != 0;
			m_cull_pos = V3();
			m_cull_radius = F32();
			int flags = I32();
			m_extend_pos = (flags & 2) != 0;
			m_extend_rot = (flags & 4) != 0;
			m_extend_scale = (flags & 8) != 0;
			m_render_queue = I32();
			I32();
			U16();
			// One plug per root node; root windows nest in [0, end frame].
			m_plugs = new zenderiaFXPlug[U16()];
			for (int ii = 0; ii < m_plugs.Length; ii++) {
				m_plugs[ii] = Node(ii.ToString(), 0.0f, m_end_frame);
			}

			m_sound_infos = new zenderiaFXSoundInfo[Tag(20400)];
			for (int ii = 0; ii < m_sound_infos.Length; ii++) {
				// index, flags[4], f32, volume, f32, i32, then a name block of its own size.
				Need(24);
				m_pos += 12;
				m_sound_infos[ii] = new zenderiaFXSoundInfo() { volume = F32() };
				m_pos += 8;
				int block = m_pos;
				int size = U16();
				int len = U16();
				Need(len);
				m_sound_infos[ii].name = Encoding.ASCII.GetString(m_data, m_pos, len);
				m_pos = block;
				Need(size);
				m_pos += size;
			}
			for (int ii = 0; ii < m_trigger_sounds.Count; ii++) {
				if ((uint)m_trigger_sounds[ii] >= (uint)m_sound_infos.Length) {
					throw Bad("trigger of sound " + m_trigger_sounds[ii]);
				}
				m_sound_infos[m_trigger_sounds[ii]].frame = m_trigger_frames[ii];
			}
			Tag(30000);
			if (m_pos != m_data.Length) {
				throw new FormatException(GetName() + ": " + (m_data.Length - m_pos) + " bytes left after the description");
			}
			m_data = null;
			// The scripts' IS() overrides do not call it: what zenderiaFX.IS does runs here.
			base.IS();
		}

		// Node: window (fractions of the parent's), two words, optional transform, object and
		// sound sections, child nodes.
		private zenderiaFXPlug Node(string name, float parent_start, float parent_end) {
			int child_num = Tag(10000);
			var plug = new zenderiaFXPlug();
			plug.name = name;
			float start = parent_start + F32() * (parent_end - parent_start);
			float end = parent_start + F32() * (parent_end - parent_start);
			plug.start = start;
			plug.frame_num = end - start;
			I32();
			I32();
			var objects = new List<rymFXObject>();
			for (;;) {
				Need(2);
				int tag = BitConverter.ToUInt16(m_data, m_pos);
				if (tag == 11000) {
					for (int ii = Tag(11000); ii > 0; ii--) {
						Xf(plug);
					}
				} else if (tag == 12000) {
					for (int ii = Tag(12000); ii > 0; ii--) {
						var obj = Obj();
						if (obj != null) {
							objects.Add(obj);
						}
					}
				} else if (tag == 13000) {
					for (int ii = Tag(13000); ii > 0; ii--) {
						Tag(13100);
						m_trigger_sounds.Add(I32());
						m_trigger_frames.Add(plug.start);
						I32();
					}
				} else {
					break;
				}
			}
			plug.objects = objects.ToArray();
			plug.children = new zenderiaFXPlug[child_num];
			for (int ii = 0; ii < child_num; ii++) {
				plug.children[ii] = Node(name + "." + ii, start, end);
			}
			Tag(19990);
			return plug;
		}
		private void Xf(zenderiaFXPlug plug) {
			int tag = U16();
			U16();
			switch (tag) {
			case 11100:
				plug.m_pos = V3();
				break;
			case 11110:
				plug.m_rot = V3();
				break;
			case 11130:
				plug.m_color = RGBA();
				break;
			case 11200:
				plug.m_pos_keys = Keys();
				plug.m_pos_values = V3s(plug.m_pos_keys.Length);
				break;
			case 11210:
				plug.m_rot_keys = Keys();
				plug.m_rot_values = V3s(plug.m_rot_keys.Length);
				break;
			case 11220:
				plug.m_scale_keys = Keys();
				plug.m_scale_values = V3s(plug.m_scale_keys.Length);
				break;
			case 11230:
				plug.m_color_keys = Keys();
				plug.m_color_values = new Color[plug.m_color_keys.Length];
				for (int ii = 0; ii < plug.m_color_values.Length; ii++) {
					plug.m_color_values[ii] = RGBA();
				}
				break;
			default:
				throw Bad("transform record " + tag);
			}
		}
		// Object: built-in sprite (12100), scripted object (12200, value = O() index, with child
		// objects) or built-in trail (12300). Sprites and trails carry their object index.
		private rymFXObject Obj() {
			int tag = U16();
			int value = U16();
			if (tag == 12100) {
				uint index = (uint)I32();
				Need(8);
				m_pos += 8;
				Vector2 size = new Vector2(F32(), F32());
				Need(16);
				m_pos += 16;
				float u = F32();
				float v = F32();
				float w = F32();
				float h = F32();
				return new rymFXSprite(index, size, new Vector2(u, v), new Vector2(u + w, v + h));
			}
			if (tag == 12300) {
				uint index = (uint)I32();
				Need(132);
				m_pos += 132;
				return new rymFXTrail(index);
			}
			if (tag != 12200) {
				throw Bad("object record " + tag);
			}
			object[] children = new object[I32()];
			for (int ii = 0; ii < children.Length; ii++) {
				// Attach flags and six parameters, then the child object.
				Tag(12210);
				Need(28);
				m_pos += 28;
				children[ii] = Obj();
			}
			return O(value, children);
		}

		// Entry list: 0 = none, 0x80|i = same as entry i (earlier), otherwise a kind byte and a
		// NUL-terminated name.
		private string[] Names(int num) {
			var names = new string[num];
			for (int ii = 0; ii < num; ii++) {
				int kind = U8();
				if (kind == 0) {
					continue;
				}
				if ((kind & 0x80) != 0) {
					if ((kind & 0x7f) >= ii) {
						throw Bad("reference to entry " + (kind & 0x7f));
					}
					names[ii] = names[kind & 0x7f];
					continue;
				}
				int end = Array.IndexOf(m_data, (byte)0, m_pos);
				if (end < 0) {
					throw Bad("name without end");
				}
				names[ii] = Encoding.ASCII.GetString(m_data, m_pos, end - m_pos);
				m_pos = end + 1;
			}
			return names;
		}
		private float[] Keys() {
			int num = I32();
			if (num < 2) {
				throw Bad(num + " keys");
			}
			var keys = new float[num];
			for (int ii = 0; ii < num; ii++) {
				keys[ii] = F32();
			}
			return keys;
		}
		private Vector3[] V3s(int num) {
			var values = new Vector3[num];
			for (int ii = 0; ii < num; ii++) {
				values[ii] = V3();
			}
			return values;
		}
		private Vector3 V3() {
			return new Vector3(F32(), F32(), F32());
		}
		private Color RGBA() {
			return new Color(F32(), F32(), F32(), F32());
		}
		// Reads the record tag; throws unless it is the expected one. Returns the record value.
		private int Tag(int tag) {
			int read = U16();
			if (read != tag) {
				m_pos -= 2;
				throw Bad("tag " + read + " where " + tag + " belongs");
			}
			return U16();
		}
		private int U8() {
			Need(1);
			return m_data[m_pos++];
		}
		private int U16() {
			Need(2);
			m_pos += 2;
			return BitConverter.ToUInt16(m_data, m_pos - 2);
		}
		private int I32() {
			Need(4);
			m_pos += 4;
			return BitConverter.ToInt32(m_data, m_pos - 4);
		}
		private float F32() {
			Need(4);
			m_pos += 4;
			return BitConverter.ToSingle(m_data, m_pos - 4);
		}
		private void Need(int num) {
			if (num < 0 || m_pos + num > m_data.Length) {
				throw Bad("description ends early");
			}
		}
		private Exception Bad(string what) {
			return new FormatException(GetName() + ": " + what + " at byte " + m_pos);
		}
	}
}
