namespace GalviVo.Core.Ide
{
    /// <summary>
    /// Why an edit could not be written, in words a model can act on.
    /// </summary>
    /// <remarks>
    /// There are two refusal modes and they need opposite instructions:
    ///
    /// read-only — the file is marked read-only and could not be made writable.
    ///
    /// cancelled — the write was withdrawn without a reason being given.
    /// </remarks>
    public static class FileWriteRefusal
    {
        /// <summary>
        /// What to tell the model when its edit could not be written.
        /// </summary>
        /// <param name="path">path as the tool was given it</param>
        /// <param name="readOnly">
        /// whether the write was refused because the view is read-only; anything
        /// other than true means the write itself was cancelled
        /// </param>
        public static string Describe(string path, bool? readOnly)
        {
            // Null counts as a cancellation: only an explicit true proves the refusal was for
            // read-only.
            if (readOnly != true)
            {
                return $"Visual Studio cancelled the edit to {path}, so nothing was written and the file is "
                    + "unchanged. The editor refused the change without saying why; a pending source-control "
                    + "checkout and the file's permissions are both worth the user checking.";
            }

            // This message forbids other ways of writing, because the read-only refusal reflects a
            // choice the user made.
            return $"{path} is marked read-only and Visual Studio was not permitted to make it writable, so "
                + "nothing was written and the file is unchanged. Ask the user to clear the read-only "
                + "attribute (or to allow the prompt) and try again. Do not write the file another way — "
                + "a shell command would bypass a refusal the user made deliberately.";
        }
    }
}
