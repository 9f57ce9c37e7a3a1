namespace MediaManager
{
    /// <summary>
    /// The main window that the context menus of the tree and the lists belong to.
    /// </summary>
    public static class MainWindowContextMenuHandler
    {
        public static MainWindow ParentWindow;
    }
}
