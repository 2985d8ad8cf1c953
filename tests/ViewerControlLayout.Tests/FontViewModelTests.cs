/*
 * Checks how FontViewModel turns typed text into a size. Text that parses to a new size updates
 * SelectedFontSize and raises SelectedFontSizeChanged; any other text is kept only as text.
 */
using System.Collections.Generic;
using ViewerControlLayout.ViewModels;
using Xunit;

namespace ViewerControlLayout.Tests
{
    public class FontViewModelTests
    {
        [Fact]
        public void TypingASizeSetsItAndTellsListeners()
        {
            var vm = new FontViewModel();
            var sizes = new List<double>();
            var changed = new List<string>();
            vm.SelectedFontSizeChanged += (s, e) => sizes.Add(e.FontSize);
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            vm.SelectedFontSizeStr = "18";

            Assert.Equal(18, vm.SelectedFontSize);
            Assert.Equal(new[] { 18d }, sizes);
            // The order matters: the numeric property is announced before the text property.
            Assert.Equal(new[] { "SelectedFontSize", "SelectedFontSizeStr" }, changed);
        }

        [Theory]
        [InlineData("")]
        [InlineData("abc")]
        [InlineData("6")]
        public void EmptyUnparsableOrUnchangedTextKeepsTheSizeAndRaisesNoSizeChange(string text)
        {
            var vm = new FontViewModel();
            var raised = false;
            vm.SelectedFontSizeChanged += (s, e) => raised = true;

            vm.SelectedFontSizeStr = text;

            // The typed text is kept as entered even when it is not a number.
            Assert.Equal(text, vm.SelectedFontSizeStr);
            Assert.Equal(6, vm.SelectedFontSize);
            Assert.False(raised);
        }
    }
}
