/*
 * The stand-in's expressions: numbers, SYMBOL(DATATYPE) terms, bare SYMBOL terms that take the
 * requested datatype, + - * / with the usual precedence, and parentheses. Nothing more.
 */
using System.Globalization;

namespace DswsService
{
    sealed class Expression
    {
        private readonly string _text;
        private readonly string _datatype;
        private readonly Func<string, string, double> _term;
        private int _position;

        private Expression(string text, string datatype, Func<string, string, double> term)
        {
            _text = text;
            _datatype = datatype;
            _term = term;
        }

        /// <summary>
        /// Computes the expression; term gives a symbol's value under a datatype. Text that can't be
        /// read throws a FormatException.
        /// </summary>
        public static double Evaluate(string text, string datatype, Func<string, string, double> term)
        {
            var expression = new Expression(text, datatype, term);
            double value = expression.Sum();
            if (expression.Peek() != '\0')
            {
                throw expression.Invalid();
            }
            return value;
        }

        private double Sum()
        {
            double value = Product();
            while (Peek() == '+' || Peek() == '-')
            {
                value = Next() == '+' ? value + Product() : value - Product();
            }
            return value;
        }

        private double Product()
        {
            double value = Factor();
            while (Peek() == '*' || Peek() == '/')
            {
                value = Next() == '*' ? value * Factor() : value / Factor();
            }
            return value;
        }

        private double Factor()
        {
            char c = Peek();
            if (c == '(')
            {
                Next();
                double value = Sum();
                Expect(')');
                return value;
            }
            if (char.IsDigit(c))
            {
                double number;
                if (!double.TryParse(Word(x => char.IsDigit(x) || x == '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                {
                    throw Invalid();
                }
                return number;
            }
            if (char.IsLetter(c))
            {
                string symbol = Word(x => char.IsLetterOrDigit(x) || x == '.');
                string datatype = _datatype;
                if (Peek() == '(')
                {
                    Next();
                    datatype = Word(char.IsLetterOrDigit);
                    Expect(')');
                }
                return _term(symbol, datatype);
            }
            throw Invalid();
        }

        private string Word(Func<char, bool> allowed)
        {
            Peek();
            int start = _position;
            while (_position < _text.Length && allowed(_text[_position]))
            {
                _position++;
            }
            if (_position == start)
            {
                throw Invalid();
            }
            return _text.Substring(start, _position - start);
        }

        private void Expect(char c)
        {
            if (Next() != c)
            {
                throw Invalid();
            }
        }

        private char Peek()
        {
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
            {
                _position++;
            }
            return _position < _text.Length ? _text[_position] : '\0';
        }

        private char Next()
        {
            char c = Peek();
            _position++;
            return c;
        }

        private FormatException Invalid()
        {
            return new FormatException(string.Format("{0} NOT VALID", _text));
        }
    }
}
