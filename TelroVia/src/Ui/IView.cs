namespace TelroVia.Ui;

/// <summary>A screen MainWindow shows: its title, its header buttons, and what it does when shown and on each new state.</summary>
public interface IView
{
    string Title { get; }
    void OnShown() { }
    void OnState() { }
    /// <summary>The buttons the header shows for this view.</summary>
    IReadOnlyList<Core.TopAction> Actions => [];
}
