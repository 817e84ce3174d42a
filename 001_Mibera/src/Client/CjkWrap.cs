using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client
{
    /// <summary>
    /// 일본어·중국어 줄바꿈 규칙 — 글자 사이에서 어디서든 끊을 수 있다는 점만 채운다
    /// </summary>
    /// <remarks>
    /// 줄 처음에 올 수 없는 문장부호(、。，！？ 그리고 닫는 괄호류)는 앞 줄의 끝에 매단다.
    /// 여는 괄호류로는 줄이 끝나지 않게 한다.
    /// Text에 붙어 글이나 폭이 바뀔 때마다 새로 싼다.
    /// </remarks>
    [RequireComponent(typeof(Text))]
    public sealed class CjkWrap : MonoBehaviour
    {
        /// <summary>
        /// A character from this list never starts a break, so it stays hung at the end of the
        /// previous line even past the width.
        /// </summary>
        const string NoLineStart = "、。，．！？：；」』）】〉》・ー～…％)]!?,.:;";
        const string NoLineEnd = "「『（【〈《([";

        Text _text;
        string _source, _shown;
        float _width;

        void Awake() => _text = GetComponent<Text>();

        /// <summary>
        /// Wrapping is applied only for Chinese and Japanese. Other languages keep the Text
        /// component's own wrapping.
        /// </summary>
        static bool Active => Loc.Code == "zh" || Loc.Code == "ja";

        void LateUpdate()
        {
            if (_text == null) return;
            // Text that differs from what this script last wrote came from elsewhere. It becomes
            // the new source and forces a re-wrap.
            if (_text.text != _shown) { _source = _text.text; _shown = null; }

            var rt = (RectTransform)transform;
            float width = rt.rect.width;
            // A rect shorter than about two lines of the font is treated as single-line and left
            // unwrapped.
            bool oneLine = rt.rect.height < _text.fontSize * 2.1f;
            if (!Active || oneLine || _text.horizontalOverflow == HorizontalWrapMode.Overflow || width <= 1f || string.IsNullOrEmpty(_source))
            {
                // When wrapping doesn't apply, any previously inserted breaks are undone by
                // restoring the source.
                if (_shown != null && _shown != _source) { _text.text = _source; _shown = _source; }
                return;
            }
            // Re-wraps only when the width changes by at least half a unit, so layout jitter
            // doesn't rebuild every frame.
            if (_shown != null && Mathf.Abs(width - _width) < 0.5f) return;

            _width = width;
            _shown = Wrap(_source, width);
            _text.text = _shown;
        }

        string Wrap(string s, float max)
        {
            var font = _text.font; int size = _text.fontSize; var style = _text.fontStyle;
            if (font == null) return s;
            // Glyphs must be in the font texture before GetCharacterInfo can report their
            // advances.
            font.RequestCharactersInTexture(s, size, style);

            var sb = new StringBuilder(s.Length + 16);
            float line = 0f;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\n') { sb.Append(c); line = 0f; continue; }
                // For a glyph the font can't report, CJK characters (code 0x2E80 and up) are
                // assumed one em wide. Anything else is assumed 0.55 em.
                float adv = font.GetCharacterInfo(c, out var info, size, style) ? info.advance : (c > 0x2E80 ? size : size * 0.55f);

                // line > 0 guarantees at least one character per line. The 0.98 factor leaves a
                // small margin before the edge.
                if (line > 0f && line + adv > max * 0.98f && NoLineStart.IndexOf(c) < 0)
                {
                    // 여는 괄호로 줄이 끝나지 않게 — 그 글자를 새 줄로 넘긴다
                    if (sb.Length > 0 && NoLineEnd.IndexOf(sb[sb.Length - 1]) >= 0)
                    {
                        char hung = sb[sb.Length - 1];
                        sb.Length -= 1;
                        sb.Append('\n').Append(hung);
                        line = font.GetCharacterInfo(hung, out info, size, style) ? info.advance : size;
                    }
                    else
                    {
                        // 라틴 글자면 단어 머리까지 물러서 끊고, 공백이나 그 밖의 글자면 이 글자 앞에서 끊는다
                        int cut = sb.Length;
                        while (cut > 0 && sb[cut - 1] < 0x2E80 && sb[cut - 1] != ' ' && sb[cut - 1] != '\n' && c < 0x2E80 && c != ' ') cut--;
                        if (cut > 0 && cut < sb.Length && c < 0x2E80)
                        {
                            sb.Insert(cut, '\n');
                            // The carried-over word now opens the new line, so its width becomes
                            // the running line length.
                            line = Measure(font, sb.ToString(cut + 1, sb.Length - cut - 1), size, style);
                        }
                        else { sb.Append('\n'); line = 0f; }
                    }
                    // The space that triggered the break is dropped rather than starting the next
                    // line.
                    if (c == ' ') continue;     // 새 줄 머리의 공백은 버린다
                }
                sb.Append(c);
                line += adv;
            }
            return sb.ToString();
        }

        static float Measure(Font font, string s, int size, FontStyle style)
        {
            float w = 0f;
            foreach (char c in s)
                w += font.GetCharacterInfo(c, out var info, size, style) ? info.advance : size * 0.55f;
            return w;
        }
    }
}
