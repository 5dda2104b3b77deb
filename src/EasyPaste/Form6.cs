/*
 * Shows a fixed help window: a read-only rich text box filled with a literal RTF help text, and a
 * button that closes the form. The constructor runs three steps in order. It builds the controls,
 * replaces the designer's button caption with a localized string, and then loads the RTF, so both
 * later steps depend on the controls the first step creates. Only the button caption goes through
 * LanguageManager; the help text is the same in every language.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EasyPaste
{
    public class Form6 : Form
    {
        private System.ComponentModel.IContainer components;
        private RichTextBox richTextBox1;
        private Button button1;

        public Form6()
        {
            // Must run first: ApplyLanguage and InitializeHelpContent use button1 and
            // richTextBox1, which stay null until InitializeComponent creates them.
            InitializeComponent();
            ApplyLanguage();
            InitializeHelpContent();
        }

        private void ApplyLanguage()
        {
            // Overwrites the designer's default caption with the string stored under the
            // "OkButton" key.
            button1.Text = LanguageManager.GetString("OkButton");
        }

        private void InitializeHelpContent()
        {
            // Assigning Rtf replaces the whole content of the box. The verbatim string keeps RTF
            // control words such as \b and \par as written, and each doubled backslash in the text
            // is an RTF escape that renders as a single backslash.
            richTextBox1.Rtf = @"{\rtf1\ansi
{\b Описание программы}\par
EasyPaste - это инструмент для создания, хранения и вставки шаблонов текста с форматированием. Программа предназначена для упрощения процесса работы с часто используемыми текстовыми фрагментами и их быстрого вставления в различные приложения.\par
\par
{\b Основные функции}\par
   - {\b Новая папка:} Создает новую папку, в которую можно добавлять шаблоны и другие папки. Выберите место для новой папки и нажмите 'Новая папка'.\par
   - {\b Новый шаблон:} Создает новый шаблон, в который можно вставлять текст с форматированием (RTF). Выберите папку и нажмите 'Новый шаблон'.\par
   - {\b Удалить:} Удаляет выбранные шаблоны или папки. Удаление из RemoteData невозможно. Выберите элементы для удаления и нажмите 'Удалить'.\par
   - {\b Переименование:} Двойной клик по файлу или папке позволяет их переименовать. Введите новое имя и нажмите Enter.\par
\par
{\b Работа с шаблоном}\par
   - В шаблоне можно писать текст или вставлять любой текст с сохранением форматирования.\par
   - Текст можно форматировать с помощью кнопок: жирный, курсив, подчеркивание, зачеркнутый.\par
   - Шаблоны могут содержать вложения (аттачи), которые можно добавить через кнопку 'Добавить вложение'.\par
   - Горячие клавиши (Ctrl+0, Ctrl+2 до Ctrl+9) можно назначить для быстрого вставления шаблонов.\par
\par
{\b Вставка и управление шаблонами}\par
   - Шаблоны можно перетаскивать в места, куда нужно вставить текст.\par
   - Шаблоны можно искать по словам в их содержимом и именах.\par
   - Приложение можно свернуть в трей для удобного доступа. Нажмите кнопку сворачивания, чтобы скрыть приложение в трей.\par
   - Панель быстрого доступа к шаблонам можно вызвать с помощью горячей клавиши Ctrl+1.\par
\par
{\b Сетевые функции}\par
   - Подключение к расшаренной базе данных с шаблонами на удаленном сайте или FTP.\par
   - Авторизация по логину/паролю или с помощью доменной учетной записи для закрытых источников.\par
   - Возможность выбора интернет-обновлений или локальных обновлений в замкнутом периметре.\par
\par
{\b Автоматическое обновление}\par
   - По умолчанию автоматическое обновление выключено.\par
   - Можно выбрать интернет-обновление или указать локальный источник обновлений.\par
   - При использовании локального источника, свежие версии программы можно скачивать с сайта, проверять их и размещать в защищенном контуре для дальнейшего скачивания пользователями.\par
\par
{\b Работа с сетевой базой данных}\par
   1. Создайте все необходимые шаблоны и папки локально.\par
   2. Скопируйте файл Data.json и папку Attaches на сервер, если есть вложения к шаблонам.\par
   3. Переименуйте Data.json в RemoteData.json.\par
   4. Переименуйте папку Attaches в RemoteAttaches.\par
   - Введите путь к файлу RemoteData.json в настройках подключения (например, адрес вашего сайта \\RemoteData.json или FTP путь \\RemoteData.json).\par
   - Если требуется авторизация, укажите логин и пароль.\par
   - Шаблоны с вложениями должны храниться в папке RemoteAttaches на сервере.\par
\par
Надеемся, что это руководство поможет вам эффективно использовать EasyPaste.
}";
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // This button is the only built-in way to end the dialog besides the title bar, since
            // InitializeComponent turns off the minimize and maximize boxes.
            this.Close();
        }

        /// <summary>
        /// Releases the designer container only on an explicit dispose, then lets the base Form
        /// release its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is batched between SuspendLayout and ResumeLayout. The text box is anchored on
        /// all four sides, so it resizes with the window. The button is anchored only to the
        /// bottom, so it keeps its distance from the lower edge, and it starts centered: (584 − 75)
        /// / 2 = 254.5, placed at x 254.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form6));
            this.richTextBox1 = new RichTextBox();
            this.button1 = new Button();
            this.SuspendLayout();
            this.richTextBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.richTextBox1.BorderStyle = BorderStyle.None;
            this.richTextBox1.Location = new Point(12, 12);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new Size(560, 491);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            this.button1.Anchor = AnchorStyles.Bottom;
            this.button1.Location = new Point(254, 526);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 1;
            this.button1.Text = "Хорошо";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(584, 561);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.richTextBox1);
            this.Font = new Font("Segoe UI", 8.25F);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form6";
            this.Text = "EasyPaste - Краткая помощь по возможностям";
            this.ResumeLayout(false);
        }
    }
}
