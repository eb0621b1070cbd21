/*
 * Holds the textures and size settings for map cultivator portraits as an editable asset, created
 * from the asset menu. MapCultivatorPortraits loads it from Resources at
 * "MapCultivatorPortraits/Style" and caches it.
 */
using UnityEngine;

namespace WorldEvolution.Unity
{
    [CreateAssetMenu(menuName = "World Evolution/Cultivator Portrait Style")]
    public sealed class MapCultivatorPortraitStyle : ScriptableObject
    {
        public Texture2D youngMale;
        public Texture2D middleAgedMale;
        public Texture2D female;
        public Texture2D taoistElder;
        /// <summary>
        /// Used only on the older draw path in DrawCore: a texture outside the human and beast sets
        /// gets this ring tinted by its affiliation colour, at 65% alpha unless selected.
        /// </summary>
        public Texture2D factionRing;
        public Texture2D selectionRing;
        public Texture2D fox;
        public Texture2D tiger;
        public Texture2D serpent;
        public Texture2D dragon;
        public Texture2D zheng;
        public Texture2D gudiao;
        public Texture2D zhuyan;
        public Texture2D feiyi;
        public Texture2D zhuhuai;
        public Texture2D dangkang;
        public Texture2D boshi;
        public Texture2D fei;
        [Header("B 方案人类头像；按稳定人物 ID 选取，边框独立绘制")]
        public Texture2D[] humanPortraits = new Texture2D[0];
        [Header("十境界圆框；按炼气至登仙的顺序配置")]
        [Tooltip("炼气、筑基、结晶、金丹、具灵、元婴、化神、悟道、羽化、登仙。缺项自动加载同境界资源；兼容旧版四框分组。")]
        public Texture2D[] realmFrames = new Texture2D[10];
        [Header("1×地图头像尺寸；与地图同比缩放")]
        [Min(8f)] public float ordinarySize = 24f;
        [Min(8f)] public float importantSize = 32f;
        [Header("全图仍显示头像；放大时平滑调整尺寸")]
        [Min(8f)] public float overviewSize = 20f;
        [Header("全图最小可辨认尺寸")]
        [Min(8f)] public float minimumSize = 12f;
        [Min(8f)] public float minimumImportantSize = 16f;
    }
}
