/*
 * Drives one particle part that pools up to 16 quads in a single block. Each Update runs _update,
 * which counts down an emission timer and claims free slots for new particles, then calls
 * Update_info to age every live particle, free it after 60 frames, and rewrite its four vertices'
 * position, UV and color. Update then copies the vertex and UV arrays into the mesh. A slot is
 * free while its frame is float.MaxValue, and Block.use_count and m_active_num must rise and fall
 * together on every claim and release. Every particle's centre works out to zero; the quad grows
 * from 3 to 6 units and its color fades from about a quarter of the plug color to black.
 */
using UnityEngine;
using rhyme;
namespace eel
{
  internal class EeL_btl_range_fire_01p1  :   rymFXParticle2Base {
     /// <summary>
     /// Holds one pool block of 16 slots. Init fills index 0, and Update_info stops at the first
     /// null entry, so a larger array also needs matching changes in Init.
     /// </summary>
     private Block[] m_blocks=new Block[1]   ;/// バッファクラス
     /*************************************************/
     /* コンストラクタ
     /*************************************************/
     public   EeL_btl_range_fire_01p1()  :base(1)  {

     }

     /*************************************************/
     /* 初期化
     /*************************************************/
     public override void Init() {

         // パーティクルの最大数
         m_max_ptcl_num = 1;
         // 頂点を初期化
         Vector2[] uvs = new Vector2[]{   new Vector2(), new Vector2(), new Vector2(), new Vector2() 
         };
         // The tint starts as white times the plug color. The four zeroed UVs per quad are
         // placeholders that SetVtxUV overwrites for each live particle in Update_info.
         base.InitMesh(16  ,new Color(1,1,1,1)*m_plug.real_color,uvs);
         // ブロック初期化
         for(int i_blk=0; i_blk < 1; ++i_blk){
             // Block i starts at vertex i*64, because a block holds 16 slots of 4 vertices each;
             // with the single block this is vertex 0.
             m_blocks[i_blk] = new Block(i_blk * 64);
         }
         
     }
     /*************************************************/
     /* 更新
     /*************************************************/
     public override  void Update(Camera camera,float elapsed_frame) {
         // 更新
         _update(elapsed_frame,m_fx.GetCurFrame(),true);
         // 適用
         m_mesh.vertices = m_verts;
         // Only vertices and UVs are assigned to the mesh here. Colors are written into m_colors
         // by Update_info and are not assigned in this method.
         m_mesh.uv = m_uvs;
     }

     /*************************************************/
     /* パーティクル更新
     /*************************************************/
     void _update(float elapsed_frame,float cur_frame,bool enable_skip) {

         // 発生時点での時間[s]
         float start_time = cur_frame-m_plug.start;
         // 有効
         bool enable = m_plug.IsEnable(cur_frame);
         // 有効&発生可能
         if(enable && CanEmit()) {
             // 発生タイマー更新
             m_emit_frame -= elapsed_frame;
             // 発生判定
             if(m_emit_frame <= 0.0f) {
                 // プラグ位置
                 Vector3 plug_pos = m_plug.transform.position;
                 // タイマー更新＆発生した数
                 for(; m_emit_frame <= 0.0f;m_emit_frame += 90.0f) {
                     // 発生から経過した時間[s]
                     float time = start_time;
                     // 発生から経過した秒数
                     float time_sec =  time / m_plug.frame_num;
                     // 発生してからの経過時間
                     float diff_frame = -m_emit_frame;
                     // 無効な時間の時
                     if(diff_frame > 60 /* 発生から60フレーム後まで */) {
                         // An emission overdue by more than the 60-frame lifetime claims no slot,
                         // because Update_info would free it on this same call; the loop still
                         // adds 90 so the timer catches up. Example: a timer of -130 gives diff
                         // 130, which is skipped; -40 gives diff 40, which spawns; the timer then
                         // reaches 50 and the loop ends.
                         continue;
                     }
                     // 有効なバッファの捜索開始
                     Ptcl ptcl = null;
                     // Searches from the stored cursor for a slot whose frame is float.MaxValue,
                     // wrapping to slot 0 if the first pass finds none. If every slot is busy,
                     // ptcl stays null and this emission is lost while the timer still advances.
                     int find_x = m_find_x,find_y = m_find_y;
                     for(int i=16;i > 0;) {
                         Block blk = m_blocks[find_y];
                         // i counts the slots checked; a hit forces it to zero so the outer loop
                         // also ends.
                         for (; find_x < 16; ++find_x, --i) {
                             if(blk.ptcls[find_x].frame == float.MaxValue) {
                                 ptcl = blk.ptcls[find_x];
                                 // A claim raises both the block count and the overall count, and
                                 // Update_info lowers both again when the particle expires.
                                 ++blk.use_count;    // 有効なパーティクルの数を更新
                                 ++m_active_num;    // 有効なパーティクルの数を更新
                                 m_find_x = find_x + 1;
                                 m_find_y = find_y;
                                 i=0;
                                 break;
                             }
                         }
                         find_x =0;
                         // With a single block, find_y always wraps back to 0.
                         if(++find_y >= 1) {
                             find_y = 0;
                         }
                     } 
                     m_find_x = find_x;
                     m_find_y = find_y;
                     // パーティクル
                     if(ptcl != null) {
                         // A negative frame marks a particle spawned on this call and holds how
                         // late it is; Update_info turns that into a positive age instead of
                         // adding elapsed_frame. Example: timer 5 and elapsed 12 give timer -7, so
                         // the particle starts at frame -7 and is first drawn at age 7.
                         ptcl.frame = -diff_frame; // 発生してからのフレーム数
                         ptcl.init_pos = plug_pos;

                         // The offset is set to zero here and nothing in this class changes it, so
                         // the centre Update_info computes is zero.
                         ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;

                         // ユニークデータ更新
						 ptcl.unique = m_rand.GetUIntMax();
                     }
                 }
             }
         }

         // 位置などを更新
         Update_info(elapsed_frame);
     }

     /// <summary>
     /// Ages each live slot by elapsed_frame, frees slots past 60 frames, and rebuilds each
     /// remaining quad from its age (size, color, UV mirroring and the emitter-derived axes) into
     /// the shared vertex, UV and color arrays.
     /// </summary>
     void Update_info(float elapsed_frame) {
         Vector3 i_pos, i_scl,emtr_pos,emtr_scl,init,side;
         Quaternion i_rot;
         rymMatrix3x3 rotmat;
         // エミッター平行移動量、スケール値、回転行列取得
         bool apply_emtr = GetTRS(out i_pos,out i_rot,out emtr_scl,out rotmat,out emtr_pos,out init,out side);

         // パーティクルの更新とVB更新
         bool is_update = (elapsed_frame > 0.0f);

         // The full 0..1 texture square. uv_min and uv_max are rebuilt from it for each particle,
         // with either axis possibly swapped.
         Vector2 uv_min_a = new Vector2(0,0),uv_max_a = new Vector2(1.0f,1.0f),uv_min=new Vector2(),uv_max= new Vector2();

         // 頂点カラー
         Color color_org = m_plug.real_color,color = new Color();
         m_update_color = true;
         // Every particle keeps the plug's alpha; only RGB changes with age.
         color.a = color_org.a;  // a値は共通
       
         // These are starting values only; up, right and scl are all reset for each particle
         // before use.
         Vector3 up = new Vector3(1.0f,0.0f,0.0f);
         Vector3 right = new Vector3(0.0f,0.0f,1.0f);
         Vector3 scl = new Vector3(1.0f,1.0f,1.0f);
         // パーティクル情報取得
         Vector2[] uvs = m_uvs;
         Color[] colors = m_colors;
         foreach(Block blk in m_blocks) {
             if(blk == null) {
                 // ブロック終端
                 break;
             }
             // 使用中の時
             if(blk.use_count > 0) {
                 // rest_num lets the scan stop once every particle counted in use_count has been
                 // visited, so free slots below the last live one are skipped.
                 int rest_num = blk.use_count;
                 for(int ptcl_idx=16-1;ptcl_idx >= 0;--ptcl_idx) {
                     Ptcl ptcl = blk.ptcls[ptcl_idx];
                     if(ptcl.frame != float.MaxValue) {
                         // Each slot owns four consecutive vertices, so slot 5 of block 0 starts
                         // at vertex 20.
                         int vtx_idx = blk.idx_top + (ptcl_idx << 2);
                         
                         // パーティクル更新
                         float rate,ttt,frame;
                         // When elapsed_frame is zero or negative, ages are not advanced and
                         // nothing expires, but quads are still rebuilt from their stored age.
                         if(is_update) {
                             if(ptcl.frame >= 0.0f) {
                                 var fff = elapsed_frame;
                                 ptcl.frame += fff;
                             }
                             else {
                                 // The new particle's lateness becomes its age directly, so this
                                 // frame's elapsed time is not added to it a second time.
                                 var fff = -ptcl.frame;
                                 ptcl.frame = fff;
                             }
                             // フレーム数超えている？
                             if(ptcl.frame > 60.0f) {
                                 // 無効なパーティクル
                                 ClearVtx(vtx_idx);
                                 // Writing float.MaxValue returns the slot to the pool searched by
                                 // _update.
                                 ptcl.frame = float.MaxValue;
                                 // バッファ更新
                                 --blk.use_count;
                                 --m_active_num;    // 有効なパーティクルの数を更新
                                 // Expired particles also count against rest_num, which keeps the
                                 // early exit correct.
                                 if(--rest_num == 0) {
                                     break;
                                 }
                                 continue;		// 処理しない
                             }
                             frame = ptcl.frame;
                             // rate runs from 0 at spawn to 1 at the 60-frame lifetime.
                             rate = frame * (1.0f / 60.0f);
                         }
                         else {
                             frame = ptcl.frame;
                             rate = frame * (1.0f / 60.0f);
                         }

                         {
                             // These are reset for each particle because Rot2Vec and the scaling
                             // below change them in place.
                             up = new Vector3(1.0f,0,0);
                             right = new Vector3(0.0f,0,1);

                             float scl_x,scl_y;
                             {
                                 // 弾けて消えていく
                                 float t = rate;
                                 // The ease-out curve -t(t-2) gives 0 at rate 0 and 1 at rate 1,
                                 // with the fastest change early; rate 0.5 gives 0.75.
                                 t = -t*(t-2.0f);
                                 scl_x = scl_y = 0.5f + 0.5f*t;
                             }
                             // The quad size runs from 3 to 6 units; at rate 0.5 the scale is
                             // 0.875, giving 5.25.
                             scl.x = 6.0f * scl_x;
                             scl.y = 6.0f * scl_y;
                             

                             
                             float r,g,b;
                             {
                                 // 弾けて消えていく
                                 float t = rate;
                                 // Squaring keeps the color almost steady at first and drops it
                                 // faster toward the end of life.
                                 t = t*t;
                                 // Each channel falls from 0.252446 to 0. At rate 0.5, t is 0.25,
                                 // giving about 0.189 before the plug color is applied.
                                 r = 0.252446f + (-0.252446f) * t;
                                 g = 0.252446f + (-0.252446f) * t;
                                 b = 0.252446f + (-0.252446f) * t;
                             }
                             color.r = color_org.r * r;
                             color.g = color_org.g * g;
                             color.b = color_org.b * b;

                             // When bit 16 of the random unique value is clear, the texture is
                             // mirrored horizontally (uv_min.x 1, uv_max.x 0); bit 17 does the
                             // same vertically. This gives four mirror variants, fixed at spawn.
                             if((ptcl.unique&0x10000)==0) {
                                 uv_min.x = uv_max_a.x;
                                 uv_max.x = uv_min_a.x;
                             }
                             else {
                                 uv_min.x = uv_min_a.x;
                                 uv_max.x = uv_max_a.x;
                             }
                             if((ptcl.unique&0x20000)==0) {
                                 uv_min.y = uv_max_a.y;
                                 uv_max.y = uv_min_a.y;
                             }
                             else {
                                 uv_min.y = uv_min_a.y;
                                 uv_max.y = uv_max_a.y;
                             }

                             // When GetTRS reports that emitter scaling applies, the offset is
                             // scaled per axis; otherwise it is used unchanged.
                             if(apply_emtr) {
                                 init.x = ptcl.pos.x * emtr_scl.x;
                                 init.y = ptcl.pos.y * emtr_scl.y;
                                 init.z = ptcl.pos.z * emtr_scl.z;
                             }
                             else {
                                 init = ptcl.pos;
                             }

                             /* 頂点情報を構築
                             /**************************************************/
                             rotmat.GetRotate(out init,ref init);

                             
                             // クォータニオンの回転行列を適用
                             Rot2Vec(ref up,ref right,ref rotmat);

                             // エミッタ位置
                             init.x += i_pos.x;
                             init.y += i_pos.y;
                             init.z += i_pos.z;

                             // エミッタのみの平行移動行列を適用
                             init.x -= i_pos.x;
                             init.y -= i_pos.y;
                             init.z -= i_pos.z;

                             float scl_up,scl_right;
                             // The quad axes combine the age-based size with emitter scale: x for
                             // up, y for right.
                             scl_up = scl.x * emtr_scl.x;
                             scl_right = scl.y * emtr_scl.y;
                             up.x *= scl_up;
                             up.y *= scl_up;
                             up.z *= scl_up;
                             right.x *= scl_right;
                             right.y *= scl_right;
                             right.z *= scl_right;
                         }

                         /* 頂点情報を設定
                         /**************************************************/
                         SetVtxPos(vtx_idx,ref init,ref up,ref right);
                         // Position, UV and color are written into this slot's four-vertex range
                         // in the shared arrays.
                         rymFXParticle2Base.SetVtxUV(uvs,vtx_idx,ref uv_min,ref uv_max);
                         rymFXParticle2Base.SetVtxColor(colors,vtx_idx,ref color);


                         // Stops once the last live particle in the block has been drawn.
                         if(--rest_num == 0) {
                             break;
                         }
                     }
                 }
             }
         }
     }

     /*************************************************/
     /* バッファクラス
     /*************************************************/
     sealed class Ptcl {
         /// <summary>
         /// float.MaxValue means the slot is free. A negative value marks a particle spawned this
         /// call and holds its lateness; otherwise the value is the particle's age in frames.
         /// </summary>
         public float frame = float.MaxValue;   // 経過フレーム数
         public Vector3	pos;		// 位置
         public Vector3	init_pos;	// パーティクル発生した位置
         /// <summary>
         /// Random bits drawn at spawn; bits 16 and 17 choose the UV mirroring.
         /// </summary>
         public uint unique;
         public Ptcl(){
         }
     }

     /*************************************************/
     /* バッファクラス
     /*************************************************/
     sealed class Block {
         /// <summary>
         /// Must equal the number of slots whose frame is not float.MaxValue, because Update_info
         /// uses it to stop scanning early.
         /// </summary>
         public int use_count; // 使用しているパーティクルの数
         public int idx_top;   // このブロックの最初の頂点インデックス
         /// <summary>
         /// A fixed 16 slots; the 64-vertex spacing in Init matches 16 slots of 4 vertices.
         /// </summary>
         public Ptcl[] ptcls = new Ptcl[16];
         public Block(int idx) {
             idx_top =idx;
             for(int i=0;i < 16;++i) {
                 ptcls[i] = new Ptcl();
             }
         }
     }
    }

}
