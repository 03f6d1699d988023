namespace AllaZo;

public sealed partial class MainForm
{
    /// <summary>
    /// Asks the operator on the UI thread whether the extension at this origin may pair. Only one
    /// prompt is open at a time: a second request while one is open, a refusal, or a window that is
    /// closed or gone all answer false.
    /// </summary>
    public Task<bool> ConfirmPairing(string origin)
    {
        var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsDisposed || !IsHandleCreated) { reply.SetResult(false); return reply.Task; }
        try
        {
            BeginInvoke(() =>
            {
                if (pairingPromptOpen || IsDisposed) { reply.TrySetResult(false); return; }
                pairingPromptOpen = true;
                try
                {
                    Show();
                    WindowState = FormWindowState.Normal;
                    Activate();
                    reply.TrySetResult(MessageBox.Show(this, "Связать расширение с этой программой?\nРасширение: " + origin + "\nПодтверждайте только запрос, который вы сами начали кнопкой «Связать с программой» в настройках расширения.", "Связь с расширением", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes && !IsDisposed);
                }
                catch { reply.TrySetResult(false); }
                finally { pairingPromptOpen = false; }
            });
        }
        catch { reply.TrySetResult(false); }
        return reply.Task;
    }
}
