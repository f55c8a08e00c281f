/*
 * Models one tab: its header, its database manager content and its icon, raising change
 * notifications for bindings. When content is assigned, the tab subscribes to the content's change
 * events, and each IsConnected change refreshes the header and icon from the content's connection
 * name and database type.
 */
using System.ComponentModel;
using System.Windows.Media;
using System.Runtime.CompilerServices;

namespace SqlExecNet.Model
{
    public class TabItem : INotifyPropertyChanged
    {
        // tab header
        private string m_sHeader;
        public string Header
        {
            get
            {
                return m_sHeader;
            }
            set
            {
                m_sHeader = value;
                OnPropertyChanged();
            }
        }

        // tab context
        private CtrlDatabaseManager m_Content;
        public CtrlDatabaseManager Content
        {
            get
            {
                return m_Content;
            }
            set
            {
                m_Content = value;
                // Subscribing here is what keeps Header and Icon in step with the connection
                // state.
                m_Content.PropertyChanged += Content_PropertyChanged;
            }
        }

        // tab icon ref control
        private Visual m_Icon;
        public Visual Icon
        {
            get
            {
                return m_Icon;
            }
            set
            {
                m_Icon = value;
                OnPropertyChanged();
            }
        }

        // tab icon ref resource dictionary file
        private string m_IconStr;
        public string IconStr
        {
            get
            {
                return "ImgColor_SqlServer";
            }
            set
            {
                m_IconStr = value;
                OnPropertyChanged();
            }
        }

        private void Content_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // track IsConnected property
            if (e.PropertyName == "IsConnected")
            {
                // The header is refreshed on both connect and disconnect.
                Header = m_Content.ConnectionName;
                // The icon stays null when disconnected or for a DBMS with no case, which clears
                // the tab icon; a connected SQL Server tab takes the Visual of the
                // ImgColor_SqlServer brush, and an Access tab takes that of ImgColor_MSAccess.
                Visual icon = null;
                if (m_Content.IsConnected)
                {
                    switch (m_Content.DBMS)
                    {
                        case Model.DL.DBMS.MSSQLServer:
                            icon = (System.Windows.Application.Current.Resources["ImgColor_SqlServer"] as System.Windows.Media.VisualBrush).Visual;
                            break;
                        case Model.DL.DBMS.MSAccess:
                            icon = (System.Windows.Application.Current.Resources["ImgColor_MSAccess"] as System.Windows.Media.VisualBrush).Visual;
                            break;
                    }
                }
                Icon = icon;
            }
        }

        // PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // The caller's member name fills propertyName, so a call from a setter raises the
            // event for that property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
