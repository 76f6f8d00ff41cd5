/*
 * Runs a particle layer with six blocks of 16 slots, spawning six particles per emit tick.
 * Particles start on a flat rectangle around the emitter and creep outward at a constant rate.
 * They also drift by a velocity and an acceleration captured from the emitter's rotation and scale
 * when they spawn. UpdateCore shrinks them quadratically with age and applies no per-particle
 * fade; a slot is free when its frame is float.MaxValue.
 */
using UnityEngine;
using rhyme;

namespace eel
{
internal class EeL_btl_crumble02_km03_a03p3 : rymFXParticle2Base
{
private Block[] m_blocks = new Block[6];

//------------------------------------------------
// Particle
//------------------------------------------------
private class Ptcl
{
public Vector3 pos;
public Vector3 init_pos;
public float life, frame = float.MaxValue;
public Vector3 speed;
public Quaternion rot;
public float scale_x, scale_y;
public uint unique;
/// <summary>
/// Per-frame drift velocity in the emitter orientation sampled at spawn; later emitter rotation
/// does not change it.
/// </summary>
public Vector3 fv0;
/// <summary>
/// Per-frame drift acceleration, fixed at spawn. UpdateCore applies both drift vectors from the
/// particle's age.
/// </summary>
public Vector3 fv1;
};

//------------------------------------------------
// Block
//------------------------------------------------
private class Block
{
public int use_count;
public int idx_top;
public Ptcl[] ptcls = new Ptcl[16];

public Block(int idx)
{
	idx_top = idx;
	for(int i = 0; i < 16; i++){ ptcls[i] = new Ptcl(); }
}
};

//------------------------------------------------

public EeL_btl_crumble02_km03_a03p3()
: base(3)
{
}

public override void Init()
{
	m_max_ptcl_num = 15 * 6;

	Vector2[] uvs = {new Vector2(), new Vector2(), new Vector2(), new Vector2()};
	InitMesh(16 * 6, new Color(0.502935f, 0.502935f, 0.502935f) * m_plug.real_color, uvs);

	for(int i = 0; i < 6; i++){ m_blocks[i] = new Block(i * 64); }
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

			// Rotation and scale are sampled once per emit pass, so every particle spawned in the
			// same pass shares its drift directions.
			Quaternion emitter_rot = m_plug.transform.rotation;
			rymMatrix3x3 dirMtx;
			dirMtx = new rymMatrix3x3();
			dirMtx.FromQuaternion( ref emitter_rot );

			Vector3 emitter_scl = m_plug.transform.lossyScale;
			if ( ( Mathf.Abs( 1.0f - emitter_scl.x ) < 0.000001f ) && ( Mathf.Abs( 1.0f - emitter_scl.y ) < 0.000001f ) && ( Mathf.Abs( 1.0f - emitter_scl.z ) < 0.000001f ) )
			{
				// A scale within 1e-6 of 1 on every axis is flagged by storing float.MaxValue in
				// x, which skips the per-particle scale multiply below.
				emitter_scl.x = float.MaxValue;
			}

			while(m_emit_frame <= 0.0f){
				float cur_time = emit_time;
				float norm_time = cur_time / m_plug.frame_num;

				//============
				// パーティクル出現
				//============
				float time_offset = -m_emit_frame;
				// The six particles of a tick share one time_offset but each draws its own life,
				// so some may be skipped while others spawn.
				for(int loop = 6; loop > 0; loop--){
					float life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
					if(time_offset > life){ continue; }

					//============
					// パーティクルを確保する
					//============
					Ptcl ptcl = null;
					int i = m_find_x, j = m_find_y;
					// Takes the first free slot within one full lap. Because i is reset and j
					// advanced afterward, the cursor then points at slot 0 of the next block, so
					// consecutive spawns rotate through the blocks.
					for(int l = 6 * 16; l > 0; ){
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
						if(++j >= 6){ j = 0; }
					}
					m_find_x = i;
					m_find_y = j;
					if(ptcl == null){ continue; }

					ptcl.life = life;
					ptcl.frame = -time_offset;
					ptcl.init_pos = emitter_pos;

					// それぞれの定点に対して、独自の移動を反映させる
					dirMtx.GetRotate( out ptcl.fv0, 0.0f, 0.04f, -0.04f );		// 本来はZ=+で移動だけど発動の殆どがXY平面だから-で調整
					if ( emitter_scl.x != float.MaxValue )	// パスパス
					{
						ptcl.fv0.x *= emitter_scl.x;
						ptcl.fv0.y *= emitter_scl.y;
						ptcl.fv0.z *= emitter_scl.z;
					}

					// fv1 accelerates along the emitter's negative Y by 0.002 per frame squared
					// and is scaled the same way as fv0.
					dirMtx.GetRotate( out ptcl.fv1, 0.0f, -0.002f, 0.0f );
					if ( emitter_scl.x != float.MaxValue )	// パスパス
					{
						ptcl.fv1.x *= emitter_scl.x;
						ptcl.fv1.y *= emitter_scl.y;
						ptcl.fv1.z *= emitter_scl.z;
					}

					// The start offset is bounded by 1 in x and 0.25 in y with z fixed at 0, so
					// the direction derived from it begins in the XY plane before the jitter tilts
					// it.
					ptcl.pos.x = m_rand.GetFloatSymmetry( 1.0f );
					ptcl.pos.y = m_rand.GetFloatSymmetry( 0.25f );
					ptcl.pos.z = 0.0f;

					//============
					// 回転量の算出
					//============
					float qz = 0 + m_rand.GetFloatSymmetry(Mathf.PI * 2.0f);
					rymUtil.QuaternionZXY(out ptcl.rot, qz, 0.0f, 0.0f);

					//============
					// 方向算出
					//============
					ptcl.speed = ptcl.pos;
					ptcl.speed.Normalize();
					rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry(Mathf.PI * 0.3333333f / 2.0f), m_rand.GetFloatSymmetry(Mathf.PI * 0.3333333f / 2.0f), m_rand.GetFloatSymmetry(Mathf.PI * 0.3333333f / 2.0f) );

					//============
					// scaleX,Y算出
					//============
					float ptcl_scaleX, ptcl_scaleY;

					const float rndOffs = 0.125f;

					// Width and height are drawn independently around 0.2, so a quad may be
					// non-square.
					ptcl_scaleX = 0.2f + m_rand.GetFloatSymmetry( rndOffs );
					ptcl_scaleY = 0.2f + m_rand.GetFloatSymmetry( rndOffs );

					ptcl.scale_x = ptcl_scaleX;
					ptcl.scale_y = ptcl_scaleY;

					ptcl.unique = m_rand.GetUIntMax();
				}
				// The counter advances once per tick, only after all six particles of that tick
				// are handled.
				m_emit_frame += 2.0f;
			}	// while()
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
	Color ptclColor;
	ptclColor = new Color();

	ptclColor.r = m_plug.real_color.r * 0.502935f;
	ptclColor.g = m_plug.real_color.g * 0.502935f;
	ptclColor.b = m_plug.real_color.b * 0.502935f;
	ptclColor.a = m_plug.real_color.a;

	// m_update_color is not set in this class, so when neither flag is set SetVtxColor is skipped
	// and the colour array keeps its earlier values.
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
					// On the first update the catch-up offset becomes the age and the movement
					// time, the same way negative frames are handled elsewhere in UpdateCore.
					base_time = -ptcl.frame;
					ptcl.frame = base_time;
				}

				// 寿命を過ぎたら消して次へ
				if(ptcl.frame > ptcl.life){
					ClearVtx(vtxOffset);
					ptcl.frame = float.MaxValue;
					block1.use_count--;
					m_active_num--;
					if(--useCount <= 0){ break; }
					continue;
				}

				// 移動量算出
				norm_time = ptcl.frame / ptcl.life;

				// Constant outward speed of 0.04 per frame, with no easing.
				base_time *= 0.04f;

				ptcl.pos.x += ptcl.speed.x * base_time;
				ptcl.pos.y += ptcl.speed.y * base_time;
				ptcl.pos.z += ptcl.speed.z * base_time;
			}else{
				base_time = ptcl.frame;
				norm_time = base_time / ptcl.life;
			}

			// 角度の回転兼 逆行列算出
			rot = ptcl.rot;

			// scaleX,Y算出
			float left_scl_time = norm_time;
			float s0, s1;

			// Scale is 1 - 0.8*t*t: full size at birth, 0.8 at half life and 0.2 at death.
			left_scl_time *= left_scl_time;

			s0 = 1.0f + (-0.8f * left_scl_time);
			s1 = 1.0f + (-0.8f * left_scl_time);

			scl.x = ptcl.scale_x * s0;
			scl.y = ptcl.scale_y * s1;

			// UV反転算出
			if ( (ptcl.unique & 0x00010000) == 0 )
			{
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

			posture_mtx.GetRotate( out vecPos, ref vecPos );
			vecPos.x += emitter_pos.x;
			vecPos.y += emitter_pos.y;
			vecPos.z += emitter_pos.z;

			float _frame = ptcl.frame;
			// Drift is recomputed from age rather than accumulated: velocity times frames, plus
			// acceleration times frame*(frame+1)/2, the sum 1+2+…+frame. At frame 10, fv1
			// contributes 55 steps, an offset of 0.11 along the emitter's negative Y. It is added
			// after the posture rotation, so the current posture does not turn it.
			vecPos.x += _frame * ptcl.fv0.x;
			vecPos.y += _frame * ptcl.fv0.y;
			vecPos.z += _frame * ptcl.fv0.z;

			float _frame2 = ptcl.frame;

			_frame2 = _frame2 * 0.5f * (_frame2 + 1.0f);

			vecPos.x += _frame2 * ptcl.fv1.x;
			vecPos.y += _frame2 * ptcl.fv1.y;
			vecPos.z += _frame2 * ptcl.fv1.z;

			// rot から バランボードのパーティクルの方向ベクトルを算出
			Rot2VecBB( out rotPH, out rotPV, ref rot );

			// Subtracting emitter_pos leaves the rotated offset plus drift, relative to the
			// emitter, for SetVtxPos.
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
			}

			if(--useCount == 0){ break; }
		}	// for( count )
	}	// foreach
}

}	// class
}	// namespace
