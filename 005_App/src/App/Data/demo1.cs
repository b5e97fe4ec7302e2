/*
 * Declares value types grouping three or four Handle fields, plus two enums ordering six levels
 * and five stages; none holds any logic.
 */
using System.Windows.Forms;
using System.CodeDom.Compiler;


namespace App.Data
{
    struct QuadSlots
    {
        public Handle Primary, Secondary, Tertiary, Quaternary;
    }


    struct TripleSlots
    {
        public Handle Primary, Secondary, Tertiary;
    }


    struct QuadBuffer
    {
        public Handle Primary, Secondary, Tertiary, Quaternary;
    }


    struct QuadCoords
    {
        public Handle Primary, Secondary, Tertiary, Quaternary;
    }

    enum Level
    {
        /// <summary>
        /// Members take implicit values zero upward, so First is what an unset Level field holds.
        /// </summary>
        First, Second, Third, Fourth, Fifth, Sixth
    }

    enum Stage
    {
        First, Second, Third, Fourth, Fifth
    }

    
}
