using UnityEngine;

namespace rhyme {
	/// <summary>
	/// Built-in sprite (description record 12100): one quad of the record's size and uv rect on
	/// its node, drawn by rymFXParticle2Base's default layer.
	/// </summary>
	public class rymFXSprite : rymFXParticle2Base {
		public rymFXSprite(uint index, Vector2 size, Vector2 uv0, Vector2 uv1) : base(index) {
			m_size = size;
			m_uv0 = uv0;
			m_uv1 = uv1;
		}
	}
}
