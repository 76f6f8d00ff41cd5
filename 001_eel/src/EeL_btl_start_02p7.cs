/*
 * Runs a billboard particle effect on rymFXParticle2Base. Update passes the effect's current frame
 * to _Update, which emits particles from a 12-frame countdown into free slots. Simulate then
 * advances, tints and lays out each live quad, and Update copies m_verts to m_mesh. The pool is
 * one Block of 16 Ptcl slots, where frame == float.MaxValue marks a free slot. Each particle moves
 * along local +x at 15 units per frame, grows from 90 to 360 units, and goes from white through
 * red to blue while fading, over 40 frames.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel {
	internal class EeL_btl_start_02p7 : rymFXParticle2Base {
		/// <summary>
		/// frame is the particle's age; float.MaxValue frees the slot, and a negative value marks a
		/// late emission still to be caught up.
		/// </summary>
		class	Ptcl {
			public Vector3			pos = new Vector3();
			public Vector3			init_pos = new Vector3();

			public Vector3			speed = new Vector3();

			public	float		frame = float.MaxValue;
		};
		/// <summary>
		/// A fixed group of 16 particles; use_count bounds the scan in Simulate, and idx_top
		/// offsets the block's vertices.
		/// </summary>
		class	Block {
			public	int				use_count = 0;

			public	Ptcl[]			ptcls = new Ptcl[16];
			public	int				idx_top = 0;

			public Block( int idx) {
				idx_top = idx;
				for (int	i=0; i<16; i++) {
					ptcls[i] = new Ptcl();
				}
			}
		};
		Block[]			m_blocks = new Block[1];

		public EeL_btl_start_02p7() : base(7) {}
		public override void Init() {
			m_max_ptcl_num = 3;
			Vector2[]		uvs = new Vector2[]{
				new Vector2(0.75f,0.25f),
				new Vector2(1,0.25f),
				new Vector2(0.75f,0.5f),
				new Vector2(1,0.5f),
			};
			// The quads use the texture cell from (0.75,0.25) to (1,0.5), colored white times the
			// plug's real_color.
			base.InitMesh( 16, Color.white*m_plug.real_color, uvs);
			for (int i=0; i<1; i++) {
				m_blocks[i] = new Block( (i<<6));
			}
		}
		public override void Update(Camera camera, float elapsed_frame) {
			_Update( elapsed_frame, m_fx.GetCurFrame(), true);
			// Sends the rewritten vertex positions to the mesh after this frame's work.
			m_mesh.vertices = m_verts;
		}
		private	void	_Update(float elapsed_frame, float cur_frame, bool enable_skip) {
			float	elapsed = cur_frame - m_plug.start;

			bool	plug_is_enable = m_plug.IsEnable(cur_frame);
			if (plug_is_enable && CanEmit()) {
				// Advances the emission countdown. Example: at -2 one pass runs, and adding 12
				// leaves 10 frames until the next emission.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					Vector3	plug_pos = m_plug.transform.position;
					for (; m_emit_frame<=0; m_emit_frame+=12) {
						float		ratio = elapsed / m_plug.frame_num;

						// Frames since this emission was due; it is skipped beyond 40, and no
						// particle is added once m_emit_count reaches 2.
						float	late_frame = -m_emit_frame;
						if (late_frame <= 40.0f && m_emit_count < 2) {
							m_emit_count++;

							Ptcl	empty = null;
							// Walks up to 16 slots in a ring from the saved cursor, reserving the
							// first free one found.
							int	find_x = m_find_x, find_y = m_find_y;
							for (int count=0; count<16; ) {
								Block	blk = m_blocks[find_y];
								for (; find_x<16; ++find_x,++count) {
									if (blk.ptcls[find_x].frame == float.MaxValue) {
										empty = blk.ptcls[find_x];

										blk.use_count++;
										m_active_num++;

										m_find_x = find_x+1;
										m_find_y = find_y;

										count = 16;
										break;
									}
								}
								find_x = 0;
								if (++find_y >= 1)	 find_y = 0;
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if (empty == null)			continue;

							// The negative age carries the lateness into Simulate's first pass.
							// Example: 1 frame late gives age 1 and +15 in x.
							empty.frame = -late_frame;

							empty.init_pos = plug_pos;
							empty.pos.x = empty.pos.y = empty.pos.z = 0;
							empty.speed.x = +1.000000f;
							empty.speed.y = 0.000000f;
							empty.speed.z = 0.000000f;
						}
					}
				}
			}
			// Called on every Update so particles continue and expire even after the plug stops.
			Simulate( elapsed_frame);
		}
		private	void	Simulate( float elapsed_frame) {
			Vector3		plug_scale;
			Quaternion	plug_quat;
			Vector3		plug_pos;
			rymMatrix3x3	plug_mtx;
			Vector3		mat_scale;
			Vector3		mat_offset;
			Vector3		mat_pos;
			bool	is_plug_trs = GetTRS( out plug_pos, out plug_quat, out plug_scale, out plug_mtx, out mat_pos, out mat_scale, out mat_offset);

			// Only a positive step ages and moves particles; otherwise the quads are rebuilt in
			// place.
			bool	enable_simulating = (elapsed_frame > 0);
			Color	plug_color = m_plug.real_color;
			Color	ptcl_color;
			ptcl_color = new Color();
			m_update_color = true;

			Vector3	unit_side = new Vector3( 1,0,0);
			Vector3	unit_up = new Vector3( 0,1,0);
			Vector3	size = new Vector3( 1,1,1);
			Vector2[]	uvs = m_uvs;
			Color[]	colors = m_colors;

			foreach (Block blk in m_blocks) {
				if (blk == null)	break;
				if (blk.use_count > 0) {
					int		remain = blk.use_count;
					for (int i=16-1; i>=0; i--) {
						Ptcl	ptcl = blk.ptcls[i];
						if (ptcl.frame != float.MaxValue) {
							// Four vertices per particle: slot 15 starts at vertex 60.
							int	vtx_index = blk.idx_top + (i<<2);
							float	ptcl_ratio;
							float	frame;
							if (enable_simulating) {
								// A non-negative age adds the step; a negative one becomes its
								// magnitude, and that magnitude is also this pass's movement.
								if (ptcl.frame >= 0) {
									frame = elapsed_frame;
									ptcl.frame += frame;
								}
								else {
									frame = -ptcl.frame;
									ptcl.frame = frame;
								}
								// At more than 40 frames the quad is cleared and the slot goes
								// back to the free pool.
								if (ptcl.frame > 40f) {
									ClearVtx( vtx_index);
									ptcl.frame = float.MaxValue;
									blk.use_count--;
									m_active_num--;

									if (--remain == 0)	break;
									else				continue;
								}
								// Age 40 maps to ratio 1, and age 30 maps to 0.75.
								ptcl_ratio = ptcl.frame * 0.025000f;
				//	移動
								frame *= 15;
								// Moves 15 units per frame along speed; an on-time particle ends
								// near x = +600.
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * frame;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * frame;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * frame;
							}
							else {
								ptcl_ratio = ptcl.frame * 0.025000f;
							}
							Vector3	right = unit_side;
							Vector3	up = unit_up;
							Vector3	ptcl_pos;
							// Size goes from 90 at birth to 360 at the end of life.
							float	scale_x = 1.000000f + 3.000000f * ptcl_ratio;
							float	scale_y = 1.000000f + 3.000000f * ptcl_ratio;
							size.x = 90.000000f * scale_x;
							size.y = 90.000000f * scale_y;
							float	col_r, col_g, col_b;
							float	col_ratio = ptcl_ratio;
							// Early phase, ratio below 0.1: green and blue dim from 1. Late phase:
							// red drops to 0 and blue returns to 1. Example: ratio 1 gives about
							// (0, 0.13, 1).
							if (col_ratio < 0.1f) {
								col_ratio *= 10f;
								col_r = 1f;
								col_g = 1f - 0.747554f * col_ratio;
								col_b = 1f - 0.872798f * col_ratio;
							}
							else {
								col_ratio = (col_ratio - 0.1f) * 1.111111f;
								col_r = 1f - col_ratio;
								col_g = 0.252446f - 0.125244f * col_ratio;
								col_b = 0.127202f + 0.872798f * col_ratio;
							}
							ptcl_color.r = plug_color.r * col_r;
							ptcl_color.g = plug_color.g * col_g;
							ptcl_color.b = plug_color.b * col_b;
							// Alpha is the plug's alpha times the remaining fraction of life.
							ptcl_color.a = plug_color.a * (1f - ptcl_ratio);
							if (is_plug_trs) {
								ptcl_pos.x = ptcl.pos.x * plug_scale.x;
								ptcl_pos.y = ptcl.pos.y * plug_scale.y;
								ptcl_pos.z = ptcl.pos.z * plug_scale.z;
							}
							else {
								ptcl_pos = ptcl.pos;
							}
							// Rotates the offset and then the billboard axes with the plug matrix
							// so both keep the plug's orientation.
							plug_mtx.GetRotate( out ptcl_pos, ref ptcl_pos);
							Rot2Vec( ref right, ref up, ref plug_mtx);
							ptcl_pos.x = ptcl_pos.x + plug_pos.x;
							ptcl_pos.y = ptcl_pos.y + plug_pos.y;
							ptcl_pos.z = ptcl_pos.z + plug_pos.z;
							ptcl_pos.x = ptcl_pos.x - plug_pos.x;
							ptcl_pos.y = ptcl_pos.y - plug_pos.y;
							ptcl_pos.z = ptcl_pos.z - plug_pos.z;
							// The corner vectors are scaled by the age-based size times the plug's
							// x and y scale.
							float	sprite_scale_x = size.x * plug_scale.x;
							float	sprite_scale_y = size.y * plug_scale.y;
							right.x = right.x * sprite_scale_x;
							right.y = right.y * sprite_scale_x;
							right.z = right.z * sprite_scale_x;
							up.x = up.x * sprite_scale_y;
							up.y = up.y * sprite_scale_y;
							up.z = up.z * sprite_scale_y;
							// Writes the particle's four vertices and its color; remain reaching 0
							// stops the scan.
							SetVtxPos( vtx_index, ref ptcl_pos, ref right, ref up);
							rymFXParticle2Base.SetVtxColor( colors, vtx_index, ref ptcl_color);
							if (--remain == 0)	break;
						}
					}
				}
			}

		}
	};		// class EeL_btl_start_02p7
}		// namespace eel
