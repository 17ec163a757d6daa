/*
 * Window that shows license-request data in a text box under a fixed Russian heading, with a title
 * given by the caller.
 */
using System;
using System.Windows;
using NalogTools;

namespace LabelArm
{
    /// <summary>
    /// Логика взаимодействия для TextWin.xaml
    /// </summary>
    public partial class TextWin : Window
    {
        public TextWin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// v is placed on the line after the heading.
        /// </summary>
        public TextWin( string v, string str_winCaption )
        {
            InitializeComponent();
            tbText.Text =
                "Данные для получения лицензии:" + Environment.NewLine + v;
            this.Title = str_winCaption;
        }
    }
}
