using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SuperBattleGolfChaosMod
{
    // Unity's Outline effect is four-directional and square.
    // Repeat it around the circle for a proper edge without needing distance fields.
    public class RoundOutline : BaseMeshEffect
    {
        public Color OutlineColor = Color.white;
        public float Size = 3f;

        private static readonly List<UIVertex> verts = new List<UIVertex>();
        private static readonly List<UIVertex> result = new List<UIVertex>();
        private const int Steps = 16;

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            verts.Clear();
            vh.GetUIVertexStream(verts);
            result.Clear();
            for (int i = 0; i < Steps; i++)
            {
                // 16 evenly spaced copies, 22.5 degrees apart, give a round edge instead of the
                // four corners of the built-in Outline.
                float a = i * Mathf.PI * 2f / Steps;
                Vector3 off = new Vector3(Mathf.Cos(a) * Size, Mathf.Sin(a) * Size, 0f);
                for (int j = 0; j < verts.Count; j++)
                {
                    UIVertex v = verts[j];
                    v.position += off;
                    Color32 c = OutlineColor;
                    // Scales the outline alpha by each vertex's alpha, so the outline fades along
                    // with the text.
                    c.a = (byte)(c.a * v.color.a / 255);
                    v.color = c;
                    result.Add(v);
                }
            }
            // The original vertices go last so they draw above all the outline copies.
            result.AddRange(verts);   // the text itself, in its own colour, on top
            vh.Clear();
            vh.AddUIVertexTriangleStream(result);
        }
    }
}
