/*
 * Finds the open window whose indexing view model is following a given job and brings it forward;
 * if there is none, builds a window suited to the job's kind and shows it. ShowDetached opens that
 * window without an owner, centres it on the main window or the screen, and closes it when the
 * main window closes.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Odak.Indexing;
using Odak.Models;
using Odak.ViewModels;

namespace Odak.Views;

/// <summary>
/// Bir <see cref="IndexingJob"/>'un penceresini öne getirir; açık penceresi yoksa
/// işin türüne göre yeni bir pencere açar.
/// </summary>
public static class IndexingJobWindows
{
    public static void Show(IndexingJob job)
    {
        foreach (Window window in Application.Current.Windows)
        {
            // A window matches only when its view model holds this exact job instance; the first
            // match wins and no new window is made.
            if (window.DataContext is BaseIndexingViewModel vm && ReferenceEquals(vm.CurrentJob, job))
            {
                // Restoring from minimized first so Activate brings back a visible window.
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Show();
                window.Activate();
                return;
            }
        }

        // The service provider is dereferenced unconditionally, so it must already be built.
        var services = App.ServiceProvider!;
        Window jobWindow;
        // An update job with a target index gets a new update view model; creation jobs, and
        // update jobs without a target, fall back to a creation window from the container that
        // attaches to the existing job.
        if (job.Kind == IndexingJobKind.Update && job.TargetIndex != null)
        {
            var updateViewModel = new IndexUpdateViewModel(
                services.GetRequiredService<IIndexService>(),
                services.GetRequiredService<IndexSettingsService>(),
                job.TargetIndex,
                services.GetRequiredService<ILogger<IndexUpdateViewModel>>());
            jobWindow = new IndexUpdateWindow { ViewModel = updateViewModel };
        }
        else
        {
            var indexCreationWindow = services.GetRequiredService<IndexCreationWindow>();
            indexCreationWindow.ViewModel.AttachExisting(job);
            jobWindow = indexCreationWindow;
        }

        ShowDetached(jobWindow);
    }

    /// <summary>Pencereyi sahipsiz açar: ana pencere görünür ve normal durumdaysa
    /// onun ortasına hizalar, değilse ekran ortasına. Ana pencere kapanınca bu
    /// pencere de kapanır.</summary>
    public static void ShowDetached(Window win)
    {
        var main = Application.Current.MainWindow;
        // Without an owner the window is not minimized or kept above the main window along with
        // it.
        win.Owner = null;
        if (main != null && !ReferenceEquals(main, win) && main.IsVisible && main.WindowState == WindowState.Normal)
        {
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            // An auto-sized window reports NaN here, so its minimum size stands in: main Left 100,
            // ActualWidth 1000 and MinWidth 400 give Left 100 + (1000 - 400) / 2 = 400.
            double width = double.IsNaN(win.Width) ? win.MinWidth : win.Width;
            double height = double.IsNaN(win.Height) ? win.MinHeight : win.Height;
            // Clamping to the virtual screen's top-left keeps a window larger than the main window
            // from being placed off-screen on that side.
            win.Left = Math.Max(SystemParameters.VirtualScreenLeft, main.Left + (main.ActualWidth - width) / 2);
            win.Top = Math.Max(SystemParameters.VirtualScreenTop, main.Top + (main.ActualHeight - height) / 2);
        }
        else
        {
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Closing with the main window replaces the lifetime link an owner would have given.
        if (main != null && !ReferenceEquals(main, win))
        {
            EventHandler onMainClosed = (_, _) =>
            {
                try { win.Close(); } catch { }
            };
            main.Closed += onMainClosed;
            // Unsubscribing when this window closes stops the main window from holding it and
            // calling Close on it later.
            win.Closed += (_, _) => main.Closed -= onMainClosed;
        }

        win.Show();
        win.Activate();
    }
}
