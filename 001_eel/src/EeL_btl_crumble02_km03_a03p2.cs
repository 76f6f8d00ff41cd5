/*
 * Runs one billboard particle layer. Init builds a 16-quad mesh and one block of particle slots.
 * On each Update, UpdateFx first spends accumulated emit time spawning particles into free slots.
 * UpdateCore then ages, moves, scales and fades every live particle and writes its quad into the
 * shared vertex, UV and colour arrays, which Update copies to the mesh. Particles start in a thin
 * lens-shaped cloud around the emitter and drift outward with a speed that eases to zero.
 */
using UnityEngine;
using rhyme;

namespace eel
{
internal class EeL_btl_crumble02_km03_a03p2 : rymFXParticle2Base
{
private Block[] m_blocks = new Block[1];

//------------------------------------------------
// Particle
//------------------------------------------------
private class Ptcl
{
public Vector3 pos;
public Vector3 init_pos;
/// <summary>
/// frame is the particle's age in frames. float.MaxValue marks a free slot, and a negative value
/// marks a particle spawned between updates whose catch-up age has not yet been applied.
/// </summary>
public float life, frame = float.MaxValue;
public Vector3 speed;
public Quaternion rot;
public float scale_x, scale_y;
/// <summary>
/// Random bits; bits 16 and 17 decide whether the quad's texture is mirrored on each axis.
/// </summary>
public uint unique;
};

//------------------------------------------------
// Block
//------------------------------------------------
private class Block
{
public int use_count;
/// <summary>
/// First vertex index of this block; each slot owns four vertices, so a block spans 64 and slot idx
/// starts at idx_top + idx*4.
/// </summary>
public int idx_top;
public Ptcl[] ptcls = new Ptcl[16];

public Block(int idx)
{
	idx_top = idx;
	for(int i = 0; i < 16; i++){ ptcls[i] = new Ptcl(); }
}
};

//------------------------------------------------

public EeL_btl_crumble02_km03_a03p2()
: base(2)
{
}

public override void Init()
{
	m_max_ptcl_num = 15;

	Vector2[] uvs = {new Vector2(), new Vector2(), new Vector2(), new Vector2()};
	// Allocates one quad per slot, tinted by a fixed grey times the plug colour. The UVs are
	// placeholders that UpdateCore rewrites per particle.
	InitMesh(16, new Color(0.502935f, 0.502935f, 0.491194f) * m_plug.real_color, uvs);

	for(int i = 0; i < 1; i++){ m_blocks[i] = new Block(i * 64); }
}

public override void Update(Camera camera, float elapsed_frame)
{
	UpdateFx(elapsed_frame, m_fx.GetCurFrame(), true);
	m_mesh.vertices = m_verts;
	m_mesh.uv = m_uvs;
}

private void UpdateFx(float elapsed_frame, float cur_frame, bool enable_skip)
{
	float emit_time = cur_frame - m_plug.start;
	bool plug_enable = m_plug.IsEnable(cur_frame);

	//================================
	// エミット
	//================================
	if(plug_enable && CanEmit()){
		m_emit_frame -= elapsed_frame;
		if(m_emit_frame <= 0.0f){
			Vector3 emitter_pos = m_plug.transform.position;

			// Emits one particle per 2 frames of accumulated debt. Example: a counter of 0 and
			// elapsed_frame 5 gives -5, so particles spawn at offsets 5, 3 and 1 before the
			// counter reaches +1 and the loop ends.
			for(; m_emit_frame <= 0.0f; m_emit_frame += 2.0f){
				float cur_time = emit_time;
				float norm_time = cur_time / m_plug.frame_num;

				//============
				// パーティクル出現
				//============
				float time_offset = -m_emit_frame;
				float life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
				// time_offset is how many frames ago this particle should have appeared. One that
				// would already have outlived its life is skipped, but the counter still advances.
				if(time_offset > life){ continue; }

				//============
				// パーティクルを確保する
				//============
				Ptcl ptcl = null;
				int i = m_find_x, j = m_find_y;
				// Visits each slot at most once, starting at the saved cursor and wrapping across
				// blocks. Setting l to 0 stops at the first free slot, and a full pool leaves ptcl
				// null so the particle is dropped.
				for(int l = 1 * 16; l > 0; ){
					Block block = m_blocks[j];
					for(; i < 16; i++, l--){
						if(block.ptcls[i].frame == float.MaxValue){
							ptcl = block.ptcls[i];
							block.use_count++;
							m_active_num++;
							l = 0;
							break;
						}
					}
					i = 0;
					if(++j >= 1){ j = 0; }
				}
				m_find_x = i;
				m_find_y = j;
				if(ptcl == null){ continue; }

				ptcl.life = life;
				ptcl.frame = -time_offset;
				ptcl.init_pos = emitter_pos;

				float r0, r1, y0;
				float offs0 = 0.1f;
				float offs1 = 0.75f;
				rymSinCos.Get(m_rand.GetFloat(Mathf.PI), out r0, out r1);
				float rnd = rymUtil.FastSqrt(m_rand.GetFloat());

				// x and y lie inside an ellipse with radii 0.1 and 0.75 scaled by rnd. Taking the
				// square root of a uniform value spreads points evenly over the area instead of
				// bunching them at the centre.
				ptcl.pos.x = offs0 * rnd * r0;
				ptcl.pos.y = offs1 * rnd * r1;

				y0 = rnd * (Mathf.PI / 2.0f);
				float sy, cy;
				rymSinCos.Get(y0, out sy, out cy);
				y0 = m_rand.GetFloatSymmetry();
				if(y0 >= 0.0f){
					y0 = 1.0f - (y0 * y0);
				}else{
					y0 = -1.0f + (y0 * y0);
				}
				// cy falls from 1 at the centre (rnd 0) to 0 at the rim (rnd 1), so depth shrinks
				// toward the edge. The remap keeps the sign of t but pushes it toward ±1; for
				// example t = -0.5 gives -0.75.
				ptcl.pos.z = y0 * rymUtil.FastSqrt(cy);

				//============
				// 回転量の算出
				//============
				float qz = ( Mathf.PI / 2.0f ) + ( m_rand.GetFloatSymmetry( Mathf.PI * 3.0f / 2.0f ) );
				rymUtil.QuaternionZXY( out ptcl.rot, qz, 0.0f, 0.0f );

				//============
				// 方向算出
				//============
				ptcl.speed = ptcl.pos;
				// The particle moves outward along its spawn offset. Unity's Normalize returns a
				// zero vector for a near-zero offset, which leaves such a particle in place.
				ptcl.speed.Normalize();
				rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry(Mathf.PI * 0.3333333f / 2.0f), m_rand.GetFloatSymmetry(Mathf.PI * 0.3333333f / 2.0f), m_rand.GetFloatSymmetry(Mathf.PI * 0.3333333f / 2.0f) );

				//============
				// scaleX,Y算出
				//============
				float scl_x, scl_y;
				float scl_ofs = m_rand.GetFloatSymmetry(0.25f);
				scl_x = (1.0f + scl_ofs);
				scl_y = (1.0f + scl_ofs);
				ptcl.scale_x = scl_x;
				ptcl.scale_y = scl_y;
				ptcl.unique = m_rand.GetUIntMax();
			}	// for()
		}
	}

	//================================
	// エフェクトの計算
	//================================
	UpdateCore( elapsed_frame );
}



/// <summary>描画計算部。</summary>
private void UpdateCore( float elapsed_frame )
{
	Vector3 sclTransform;
	Vector3 sclLossy;
	Vector3 emitter_pos;
	Vector3	rotPH;
	Vector3	rotPV;
	Quaternion posture;
	rymMatrix3x3 posture_mtx;
	bool useTRS = GetTRS( out emitter_pos, out posture, out sclTransform, out posture_mtx, out sclLossy, out rotPH, out rotPV );

	// elapsed_frame が 0 の時(ポーズ中)は計算しない
	bool isCalc = ( elapsed_frame > 0.0f );

	// UVの算出
	Vector2 uv0 = new Vector2( 0.0f, 0.0f );
	Vector2 uv1 = new Vector2( 1.0f, 1.0f );
	Vector2 tmp_uv0, tmp_uv1;
	tmp_uv0 = new Vector2();
	tmp_uv1 = new Vector2();

	// このパーティクル独自の色算出
	float alpha;
	Color color = m_plug.real_color;
	Color ptclColor;
	ptclColor = new Color();

	// This is set just before it is read, so isUpdateColor is always true here and the full colour
	// is written for every live particle.
	m_update_color = true;

	ptclColor.r = color.r * 0.502935f;
	ptclColor.g = color.g * 0.502935f;
	ptclColor.b = color.b * 0.491194f;

	bool isUpdateColor = m_plug.update_color || m_update_color;

	// 要素のために一時的に使用していた変数達
	Quaternion rot;
	rot = new Quaternion();
	Vector3 scl = new Vector3(1.0f, 1.0f, 1.0f);
	Vector2[] uvs = m_uvs;
	Color[] colors = m_colors;


	//================================
	// エフェクトの計算
	//================================
	// エフェクト全体のブロック
	foreach(Block block1 in m_blocks)
	{
		if ( block1 == null ) break;

		// このブロックが使われていない場合は処理をスキップ
		if ( block1.use_count <= 0 ) continue;

		int useCount = block1.use_count;
		for(int idx = 16 - 1; idx >= 0; idx--)
		{
			Ptcl ptcl = block1.ptcls[idx];

			// このパーティクルは使われていない場合は処理をスキップ
			if ( ptcl.frame == float.MaxValue ) continue;

			//============
			// 頂点intのオフセットを算出
			int vtxOffset = block1.idx_top + ( idx << 2 );

			//============
			// 各値の算出
			//============
			float norm_time, base_time;	// 0 ～ 1.0 に分布された値

			// 位置の割り出し
			if(isCalc){
				// 経過時間を加算
				base_time = elapsed_frame;
				if(ptcl.frame >= 0.0f){
					ptcl.frame += base_time;
				}else{
					// On the first update after spawning, the age becomes the catch-up offset and
					// the particle moves by that time instead of elapsed_frame. For example, frame
					// -3 becomes 3 and the particle moves three frames' worth.
					base_time = -ptcl.frame;
					ptcl.frame = base_time;
				}

				// 寿命を過ぎたら消して次へ
				if(ptcl.frame > ptcl.life){
					// Clearing the quad and resetting frame returns the slot to the pool that
					// UpdateFx searches.
					ClearVtx(vtxOffset);
					ptcl.frame = float.MaxValue;
					block1.use_count--;
					m_active_num--;
					if(--useCount <= 0){ break; }
					continue;
				}

				// 移動量算出
				norm_time = ptcl.frame / ptcl.life;

				float newSpd;
				newSpd = norm_time;
				newSpd = -newSpd * (newSpd - 2.0f);
				// This equals 0.04*(1-t)^2: speed is 0.04 at birth, 0.01 at half life and 0 at
				// death.
				newSpd = 0.04f + ( -0.04f * newSpd);

				base_time *= newSpd;

				ptcl.pos.x += ptcl.speed.x * base_time;
				ptcl.pos.y += ptcl.speed.y * base_time;
				ptcl.pos.z += ptcl.speed.z * base_time;
			}else{
				// While paused, age and position stay as they are, but the quad is still rebuilt
				// from them.
				base_time = ptcl.frame;
				norm_time = base_time / ptcl.life;
			}

			// 角度の回転兼 逆行列算出
			rot = ptcl.rot;

			// scaleX,Y算出
			float s0, s1;
			float left_scl_time = norm_time;

			// Size dips to half over the first 10% of life and grows back to full by death. For
			// example, t = 0.05 gives 0.75, and t = 0.55 gives 0.5 + 0.5*0.5 = 0.75.
			if(left_scl_time < 0.1f){
				left_scl_time *= 10.0f;

				s0 = 1.0f + (-0.5f * left_scl_time);
				s1 = 1.0f + (-0.5f * left_scl_time);
			}else{
				left_scl_time = (left_scl_time - 0.1f) * 1.111111f;	// (1 / ( 1 - 0.1 ))

				s0 = 0.5f + (0.5f * left_scl_time);
				s1 = 0.5f + (0.5f * left_scl_time);
			}

			scl.x = ptcl.scale_x * s0;
			scl.y = ptcl.scale_y * s1;

			// アルファ算出
			// アルファ判定
			float base_alpha = norm_time;

			// The particle fades in over the first 20% of life and fades out linearly afterward; t
			// = 0.6 gives 1 - 0.4*1.25 = 0.5.
			if ( base_alpha < 0.2f )
			{
				base_alpha *= 5.0f;
				alpha = base_alpha;
			}
			else
			{
				base_alpha = (base_alpha - 0.2f) * 1.25f;
				alpha = 1.0f - base_alpha;
			}

			ptclColor.a = color.a * alpha;

			// UV反転算出
			if ( (ptcl.unique & 0x00010000) == 0 )
			{
				// A clear bit swaps the two corners and mirrors the texture on that axis. The
				// choice stays fixed per particle because unique never changes.
				tmp_uv0.x = uv1.x;
				tmp_uv1.x = uv0.x;
			}
			else
			{
				tmp_uv0.x = uv0.x;
				tmp_uv1.x = uv1.x;
			}

			if ( (ptcl.unique & 0x00020000) == 0 )
			{
				tmp_uv0.y = uv1.y;
				tmp_uv1.y = uv0.y;
			}
			else
			{
				tmp_uv0.y = uv0.y;
				tmp_uv1.y = uv1.y;
			}

			// Emitterのtransformから変換
			Vector3	vecPos;

			if ( useTRS )
			{
				vecPos.x = ptcl.pos.x * sclTransform.x;
				vecPos.y = ptcl.pos.y * sclTransform.y;
				vecPos.z = ptcl.pos.z * sclTransform.z;
			}
			else
			{
				vecPos = ptcl.pos;
			}

			// The offset is rotated by the emitter posture. Adding emitter_pos and subtracting it
			// after Rot2VecBB leaves vecPos as the emitter-relative offset passed to SetVtxPos.
			posture_mtx.GetRotate( out vecPos, ref vecPos );
			vecPos.x += emitter_pos.x;
			vecPos.y += emitter_pos.y;
			vecPos.z += emitter_pos.z;



			// rot から バランボードのパーティクルの方向ベクトルを算出
			Rot2VecBB( out rotPH, out rotPV, ref rot );

			vecPos.x -= emitter_pos.x;
			vecPos.y -= emitter_pos.y;
			vecPos.z -= emitter_pos.z;

			float xs = scl.x * sclTransform.x;
			float ys = scl.y * sclTransform.y;

			rotPH.x *= xs;
			rotPH.y *= xs;
			rotPH.z *= xs;

			rotPV.x *= ys;
			rotPV.y *= ys;
			rotPV.z *= ys;

			// 頂点データに反映
			SetVtxPos(vtxOffset, ref vecPos, ref rotPH, ref rotPV);
			SetVtxUV(uvs, vtxOffset, ref tmp_uv0, ref tmp_uv1);
			if(isUpdateColor){
				SetVtxColor(colors, vtxOffset, ref ptclColor);
			}else{
				SetVtxAlpha(colors, vtxOffset, ref ptclColor);
			}

			if(--useCount == 0){ break; }
		}	// for( count )
	}	// foreach
}

}	// class
}	// namespace
