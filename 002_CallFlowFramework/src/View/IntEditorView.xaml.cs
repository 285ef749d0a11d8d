/*
 * Code-behind for an integer-editing control that switches its text box between an editing style
 * and a browsing style as the IntEditorViewModel in its DataContext reports IsEditing changes.
 * When the DataContext changes, it unhooks from the previous view model, subscribes to the new
 * one's IsEditingChanged and IncrementedOrDecremented events, and applies the matching style at
 * once. Keyboard focus entering the text box begins editing and focus leaving commits it. Return
 * commits and Escape rolls back an open edit, and each then focuses the control itself. Two
 * dependency properties let a host supply the styles, and named resources are used when either is
 * null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CallFlowFramework.View
{
    public partial class IntEditorView : UserControl
    {
        public IntEditorView()
        {
            InitializeComponent();
        }

        public Style EditingTextBoxStyle
        {
            get { return (Style)GetValue(EditingTextBoxStyleProperty); }
            set { SetValue(EditingTextBoxStyleProperty, value); }
        }

        public Style BrowsingTextBoxStyle
        {
            get { return (Style)GetValue(BrowsingTextBoxStyleProperty); }
            set { SetValue(BrowsingTextBoxStyleProperty, value); }
        }

        /// <summary>
        /// Changing either style property reruns the style choice, so a new style shows at once
        /// instead of waiting for the next editing change.
        /// </summary>
        public static readonly DependencyProperty EditingTextBoxStyleProperty =
            DependencyProperty.Register
            (
                "EditingTextBoxStyle",
                typeof(Style),
                typeof(IntEditorView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, HandleTextBoxStyleChanged)
            );

        public static readonly DependencyProperty BrowsingTextBoxStyleProperty =
            DependencyProperty.Register
            (
                "BrowsingTextBoxStyle",
                typeof(Style),
                typeof(IntEditorView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, HandleTextBoxStyleChanged)
            );

        private static void HandleTextBoxStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Until a view model is attached there is no IsEditing state to choose a style from,
            // so the change is ignored; the style is applied when the DataContext supplies one.
            if ((d as IntEditorView).viewModel != null)
                (d as IntEditorView).HandleViewModelIsEditingChanged((d as IntEditorView).viewModel, EventArgs.Empty);
        }

        #region UI Event Handlers.

        /// <summary>
        /// View model whose events this control is currently subscribed to; it is null whenever the
        /// DataContext is not an IntEditorViewModel.
        /// </summary>
        CallFlowFramework.ViewModel.IntEditorViewModel viewModel = null;

        private void HandleThisDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (viewModel != null)
            {
                // Unhooking the previous view model stops its events from restyling or refocusing
                // this control after the DataContext has moved on.
                viewModel.IsEditingChanged -= HandleViewModelIsEditingChanged;
                viewModel.IncrementedOrDecremented -= HandleViewModelIncrementedOrDecremented;
            }
            viewModel = e.NewValue as CallFlowFramework.ViewModel.IntEditorViewModel;
            if (viewModel != null)
            {
                viewModel.IsEditingChanged += HandleViewModelIsEditingChanged;
                viewModel.IncrementedOrDecremented += HandleViewModelIncrementedOrDecremented;
                // IsEditingChanged fires only on later changes, so the style for the new view
                // model's current state is applied here directly.
                HandleViewModelIsEditingChanged(viewModel, EventArgs.Empty);
            }
        }

        private void HandleViewModelIsEditingChanged(object sender, EventArgs e)
        {
            if (viewModel.IsEditing)
            {
                if (EditingTextBoxStyle == null)
                    textBox.Style = (Style)FindResource("IntEditor-TextBox-Style-Editing");
                else
                    textBox.Style = EditingTextBoxStyle;
            }
            else
            {
                if (BrowsingTextBoxStyle == null)
                    textBox.Style = (Style)FindResource("IntEditor-TextBox-Style-Browsing");
                else
                    textBox.Style = BrowsingTextBoxStyle;
            }
        }

        private void HandleViewModelIncrementedOrDecremented(object sender, EventArgs e)
        {
            // If focus was elsewhere, this passes through the preview focus handler below, so an
            // increment or decrement leaves the text box in editing mode.
            Keyboard.Focus(textBox);
        }

        private void HandleTextBoxPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (viewModel != null)
            {
                viewModel.BeginEditing();
            }
        }

        private void HandleTextBoxPreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (viewModel != null)
            {
                viewModel.CommitEditing();
            }
        }

        private void HandleTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (viewModel == null)
                return;

            if (e.Key == Key.Return)
            {
                viewModel.CommitEditing();
                this.Focus();
            }
            else
                if (e.Key == Key.Escape)
                {
                    // Escape acts only while an edit is open; outside editing the key is left
                    // alone.
                    if (viewModel.IsEditing)
                    {
                        viewModel.RollbackEditing();
                        this.Focus();
                    }
                }
        }

        #endregion UI Event Handlers.

        private void UserControl_Loaded_1(object sender, RoutedEventArgs e)
        {

        }
    }
}
