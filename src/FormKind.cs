/*
 * Classifies form fields into seven kinds, with Unknown as the zero default.
 */
namespace PdfG;

public enum FormKind { Unknown, Button, CheckBox, RadioButton, ComboBox, ListBox, Text, Signature }
