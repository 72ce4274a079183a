/*
 * Declares FSSelectBox as an FSComboBox that adds no members of its own.
 */
namespace MIVEMEX.Core.Components;

public class FSSelectBox : FSComboBox;
