/*
 * Shows a fixed-width modal, owned by the caller's window, while a caller-supplied action runs,
 * and gives that action a progress callback and a cancellation token. Run executes the action on a
 * new background STA thread, while RunUi awaits it on the UI thread. Both start the work only
 * after the window has loaded and close the window from a finally block when the action ends.
 * After the dialog returns, they dispose the token source and rethrow any captured exception with
 * its original stack trace.
 */
using System.Windows;
using System.Windows.Controls;

namespace LabelStudio;

/// Long-running database, file and printer operations use one cancellable modal so the window stays responsive.
public sealed class OperationProgress : Window
{
   readonly ProgressBar bar = new() { Minimum = 0, Maximum = 100, Height = 22, IsIndeterminate = true };
   readonly TextBlock detail = UI.Text("", 14);
   /// <summary>
   /// The Cancel button, the Closing handler and Report all share this source. The action only sees
   /// a cancellation when it next calls Report or checks the token itself.
   /// </summary>
   readonly CancellationTokenSource cancellation = new();
   readonly System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
   /// <summary>
   /// Set just before the final Close so the Closing handler lets that close through. Any earlier
   /// attempt to close is refused and turned into a cancel request.
   /// </summary>
   bool finished;
   OperationProgress(Window owner, string title)
   {
      Owner = owner; Title = title; Width = 500; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      var panel = new StackPanel { Margin = new(24) };
      Content = panel;
      panel.Children.Add(detail);
      panel.Children.Add(bar);
      panel.Children.Add(UI.Button("Cancel", () => { cancellation.Cancel(); detail.Text = "Stopping after the current unit…"; }));
      Closing += (_, e) => { if (!finished) { e.Cancel = true; cancellation.Cancel(); } };
   }
   void Report(string phase, int complete, int total)
   {
      // Once cancelled, this throws OperationCanceledException inside the action. Run or RunUi
      // then captures that exception and rethrows it to the caller.
      cancellation.Token.ThrowIfCancellationRequested();
      // Invoke runs the update on the UI thread and blocks the worker thread until it finishes.
      // Under RunUi the caller is already on that thread, so the update runs inline.
      Dispatcher.Invoke(() =>
      {
         bar.IsIndeterminate = total <= 0;
         // Example: complete 1 of total 4 gives 25, shown as "phase · 25% (1/4) · mm:ss". A total
         // of zero or less makes the bar indeterminate and drops the percentage.
         bar.Value = total > 0 ? Math.Clamp(100.0 * complete / total, 0, 100) : 0;
         detail.Text = $"{phase}{(total > 0 ? $" · {bar.Value:0}% ({complete}/{total})" : "")} · {elapsed.Elapsed:mm\\:ss}";
      });
   }
   public static T Run<T>(Window owner, string title, Func<Action<string, int, int>, CancellationToken, T> action)
   {
      var window = new OperationProgress(owner, title);
      var result = default(T);
      Exception? error = null;
      // The worker starts from Loaded so the dialog is on screen before any Report call tries to
      // update it.
      window.Loaded += (_, _) =>
      {
         var worker = new Thread(() =>
         {
            try { result = action(window.Report, window.cancellation.Token); }
            catch (Exception exception) { error = exception; }
            finally { window.Dispatcher.BeginInvoke(() => { window.finished = true; window.Close(); }); }
         }) { IsBackground = true };
         worker.SetApartmentState(ApartmentState.STA);
         worker.Start();
      };
      window.ShowDialog();
      window.cancellation.Dispose();
      if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
      return result!;
   }
   /// Runs asynchronous file encoding/loading on the UI thread. Awaits therefore remain responsive while progress is reported.
   public static T RunUi<T>(Window owner, string title, Func<Action<string, int, int>, CancellationToken, Task<T>> action)
   {
      var window = new OperationProgress(owner, title);
      var result = default(T);
      Exception? error = null;
      window.Loaded += async (_, _) =>
      {
         try { result = await action(window.Report, window.cancellation.Token); }
         catch (Exception exception) { error = exception; }
         finally { window.finished = true; window.Close(); }
      };
      window.ShowDialog();
      window.cancellation.Dispose();
      if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
      return result!;
   }
}
