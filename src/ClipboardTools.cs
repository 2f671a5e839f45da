/*
 * Corrects pasted text chunk by chunk, running Autocorrect.Correct and then Spacing.Correct on
 * each chunk. It also composes text to Unicode NFC.
 */
namespace Dadeum;

using System.Text;

// 교정해 복사 — 글을 조각마다 교정하고 띄어쓰기를 고친다. Compose는 결합문자를 NFC로 모은다.
static class ClipboardTools
{
    // 128자를 넘긴 뒤의 공백에서 조각을 나눠, 조각마다 교정과 띄어쓰기를 적용한다.
    internal static string Fix(string text)
    {
        StringBuilder result = new StringBuilder(text.Length + 16);
        int chunkStart = 0, run = 0;
        for (int index = 0; index < text.Length; index++)
        {
            // run counts characters since the last split, so a chunk closes at the first
            // whitespace after at least 128 characters. For example, 200 letters then a space
            // split at index 200, and the space starts the next chunk.
            if (char.IsWhiteSpace(text[index]) && run >= 128)
            {
                result.Append(Spacing.Correct(Autocorrect.Correct(text.Substring(chunkStart, index - chunkStart))));
                chunkStart = index;
                run = 0;
            }
            run++;
        }
        // The final chunk is always corrected, even when it is empty.
        result.Append(Spacing.Correct(Autocorrect.Correct(text.Substring(chunkStart))));
        return result.ToString();
    }

    internal static string Compose(string text)
    {
        return text.Normalize(NormalizationForm.FormC);
    }
}
