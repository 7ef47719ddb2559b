/*
 * Defines an enum with exactly two style choices, Doc and Chat.
 */
using Markdig;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Selvario.Views;

public enum MarkdownStyle { Doc, Chat }
