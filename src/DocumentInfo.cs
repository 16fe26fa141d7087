using System.Windows;

namespace PdfG
{
    /// <summary>
    /// Represents information about a document, including page metadata,
    /// signature status, and user privileges.
    /// </summary>
    internal sealed record DocumentInfo(
        /// <summary>
        /// Gets an array of page information for the document's pages.
        /// </summary>
        PageInfo[] Pages,
        /// <summary>
        /// Represents whether the document is signed.
        /// </summary>
        bool IsSigned,
        /// <summary>
        /// Represents whether the user has permission to edit the document.
        /// </summary>
        bool CanEdit,
        /// <summary>
        /// Represents whether the document's contents can be extracted.
        /// </summary>
        bool CanExtract,
        /// <summary>
        /// Represents whether the user has permission to print the document.
        /// </summary>
        bool CanPrint,
        /// <summary>
        /// Represents the DPI of the document when used for printing.
        /// </summary>
        int PrintDpi,
        /// <summary>
        /// Represents the type of form contained within the document.
        /// </summary>
        int FormType,
        /// <summary>
        /// Represents whether the user has permission to fill out the document (including form fields).
        /// </summary>
        bool CanFillForms,
        /// <summary>
        /// Represents whether the user has permission to review the document (including annotations).
        /// </summary>
        bool CanReview,
        /// <summary>
        /// Represents whether the user has permission to copy content from the document.
        /// </summary>
        bool CanCopy);

    /// <summary>
    /// One page, with its size in display units (1/96 inch) after the page's rotation.
    /// </summary>
    internal sealed record PageInfo(Size Size);
}
