/*
 * Runs a four-function calculator as a small state machine: each command edits the entry string
 * Display and a few flags, and operand values are parsed back out of Display when needed. Operator
 * keeps the left operand in _accumulator with a pending operator and evaluates chains left to
 * right. EqualsKey completes the pending operation and records its operator and right operand so a
 * repeated = applies them again. Every assignment to Display counts as entering an operand, which
 * is how 5 + = is told apart from 5 + 3 =. An error replaces Display with a message and blocks
 * arithmetic, sign and memory-update keys until a digit, point, backspace, CE, C or a memory
 * recall with a stored value clears it.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The calculator behind CalculatorWindow: a four-function calculator with an entry line
/// (<see cref="Display"/>), the pending expression above it (<see cref="Expression"/>),
/// percent, reciprocal, square, square root and a memory register.
/// Arithmetic is decimal, so 0.1 + 0.2 shows 0.3.
/// </summary>
public class CalculatorViewModel : ViewModelBase
{
    /// <summary>
    /// Limits both typed entry and output: Digit stops at 16 digits (sign and point not counted),
    /// and Format rounds to 16 significant digits.
    /// </summary>
    private const int MaxDigits = 16;

    private string _display = "0";
    private string _expression = string.Empty;
    private bool _hasMemory;

    private decimal _memory;
    /// <summary>
    /// Left operand of the pending operation; it is set null by =, C and every error.
    /// </summary>
    private decimal? _accumulator;
    private string? _pendingOperator;
    /// <summary>
    /// _lastOperator and _lastOperand drive repeated =: after 5 + 3 = shows 8, another = computes 8
    /// + 3 = 11.
    /// </summary>
    private string? _lastOperator;
    private decimal _lastOperand;
    private bool _startNewEntry = true;
    /// <summary>
    /// Whether a right operand has arrived since the last operator; the Display setter sets it, and
    /// Operator and Clear reset it.
    /// </summary>
    private bool _operandEntered;
    private bool _isError;

    public CalculatorViewModel()
    {
        DigitCommand = new RelayCommand<string?>(Digit);
        OperatorCommand = new RelayCommand<string?>(Operator);
        DecimalCommand = new RelayCommand(Decimal);
        EqualsCommand = new RelayCommand(EqualsKey);
        ClearCommand = new RelayCommand(Clear);
        ClearEntryCommand = new RelayCommand(ClearEntry);
        BackspaceCommand = new RelayCommand(Backspace);
        NegateCommand = new RelayCommand(Negate);
        PercentCommand = new RelayCommand(Percent);
        ReciprocalCommand = new RelayCommand(() => Unary(x => x == 0 ? null : 1m / x, "1/({0})", "Cannot divide by zero"));
        SquareCommand = new RelayCommand(() => Unary(x => x * x, "sqr({0})", "Overflow"));
        SquareRootCommand = new RelayCommand(() => Unary(x => x < 0 ? null : (decimal)Math.Sqrt((double)x), "√({0})", "Invalid input"));
        MemoryClearCommand = new RelayCommand(() => { _memory = 0; HasMemory = false; });
        MemoryRecallCommand = new RelayCommand(MemoryRecall);
        MemoryAddCommand = new RelayCommand(() => Memory(m => m + CurrentValue));
        MemorySubtractCommand = new RelayCommand(() => Memory(m => m - CurrentValue));
        MemoryStoreCommand = new RelayCommand(() => Memory(_ => CurrentValue));
    }

    /// <summary>The entry line; whatever is shown here after an operator is its right operand.</summary>
    public string Display
    {
        get => _display;
        private set
        {
            SetProperty(ref _display, value);
            // Any change of Display, typed or computed, counts as the operand, so CE, %, a unary
            // key or MR after an operator all supply the right operand.
            _operandEntered = true;
        }
    }

    public string Expression
    {
        get => _expression;
        private set => SetProperty(ref _expression, value);
    }

    public bool HasMemory
    {
        get => _hasMemory;
        private set => SetProperty(ref _hasMemory, value);
    }

    public IRelayCommand<string?> DigitCommand { get; }
    public IRelayCommand<string?> OperatorCommand { get; }
    public IRelayCommand DecimalCommand { get; }
    public IRelayCommand EqualsCommand { get; }
    public IRelayCommand ClearCommand { get; }
    public IRelayCommand ClearEntryCommand { get; }
    public IRelayCommand BackspaceCommand { get; }
    public IRelayCommand NegateCommand { get; }
    public IRelayCommand PercentCommand { get; }
    public IRelayCommand ReciprocalCommand { get; }
    public IRelayCommand SquareCommand { get; }
    public IRelayCommand SquareRootCommand { get; }
    public IRelayCommand MemoryClearCommand { get; }
    public IRelayCommand MemoryRecallCommand { get; }
    public IRelayCommand MemoryAddCommand { get; }
    public IRelayCommand MemorySubtractCommand { get; }
    public IRelayCommand MemoryStoreCommand { get; }

    /// <summary>
    /// A trailing point such as "5." still reads as 5, and an error message, which does not parse,
    /// reads as 0.
    /// </summary>
    private decimal CurrentValue =>
        decimal.TryParse(Display, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    private void Digit(string? digit)
    {
        if (string.IsNullOrEmpty(digit) || digit.Length != 1 || !char.IsDigit(digit[0]))
            return;
        if (_isError)
            Clear();
        if (_startNewEntry)
        {
            Display = digit;
            _startNewEntry = false;
            // While an operation is pending its expression stays above the new entry; after = or
            // with nothing pending, starting a number clears it.
            if (_pendingOperator == null)
                Expression = string.Empty;
            return;
        }
        // Counts digits only, so "-0.123" uses 4 of the 16.
        if (Display.Count(char.IsDigit) >= MaxDigits)
            return;
        // A lone zero is replaced, keeping its sign: "0" then 7 gives "7", "-0" then 7 gives "-7".
        Display = Display == "0" ? digit : Display == "-0" ? "-" + digit : Display + digit;
    }

    private void Decimal()
    {
        if (_isError)
            Clear();
        if (_startNewEntry)
        {
            Display = "0.";
            _startNewEntry = false;
            if (_pendingOperator == null)
                Expression = string.Empty;
            return;
        }
        if (!Display.Contains('.'))
            Display += ".";
    }

    private void Operator(string? op)
    {
        if (_isError || op is not ("+" or "-" or "*" or "/"))
            return;

        if (_pendingOperator != null && _operandEntered)
        {
            // a chain (2 + 3 *): the pending operation runs first
            if (!TryApply(_accumulator ?? 0m, _pendingOperator, CurrentValue, out var result))
                return;
            _accumulator = result;
            Display = Format(result);
        }
        else if (_pendingOperator == null || _accumulator == null)
        {
            _accumulator = CurrentValue;
        }

        // With an operator pending and no new operand, neither branch above ran and only the
        // operator changes: 2 + then * shows 2 ×.
        _pendingOperator = op;
        _startNewEntry = true;
        // Reset after the Display assignment above, which sets it.
        _operandEntered = false;
        Expression = $"{Format(_accumulator!.Value)} {Symbol(op)}";
    }

    private void EqualsKey()
    {
        if (_isError)
            return;

        decimal left;
        string op;
        decimal right;
        if (_pendingOperator != null)
        {
            left = _accumulator ?? 0m;
            op = _pendingOperator;
            // With no new operand the left one is reused: 5 + = gives 10.
            right = _operandEntered ? CurrentValue : left;
        }
        else if (_lastOperator != null)
        {
            // = again repeats the last operation on the result
            left = CurrentValue;
            op = _lastOperator;
            right = _lastOperand;
        }
        else
        {
            Expression = $"{Format(CurrentValue)} =";
            _startNewEntry = true;
            return;
        }

        // Written before evaluating, so after an error it still shows the attempt, such as 5 ÷ 0
        // =.
        Expression = $"{Format(left)} {Symbol(op)} {Format(right)} =";
        _pendingOperator = null;
        _accumulator = null;
        _startNewEntry = true;
        if (!TryApply(left, op, right, out var result))
            return;
        // Only a successful operation is recorded; on failure SetError has already cleared
        // _lastOperator.
        _lastOperator = op;
        _lastOperand = right;
        Display = Format(result);
    }

    private void Percent()
    {
        if (_isError)
            return;
        var current = CurrentValue;
        // 200 + 10 % = 200 + 20; with × and ÷ (or nothing pending) the entry is taken as a fraction
        var value = _pendingOperator is "+" or "-" && _accumulator is { } acc
            ? acc * current / 100m
            : current / 100m;
        // The percent value becomes a finished entry: 50 × 10 % shows 0.1, so = gives 5, and the
        // next digit starts a new number.
        Display = Format(value);
        _startNewEntry = true;
    }

    private void Unary(Func<decimal, decimal?> operation, string format, string error)
    {
        if (_isError)
            return;
        var x = CurrentValue;
        decimal? result;
        // Reciprocal and square root return null for invalid input, and a square that overflows is
        // caught here, so all three reach SetError with their own message.
        try { result = operation(x); }
        catch (OverflowException) { result = null; }
        if (result is null)
        {
            SetError(error);
            return;
        }
        // With an operation pending its left part stays: 2 + then sqr on 3 shows 2 + sqr(3) with 9
        // in Display.
        Expression = (_pendingOperator != null ? $"{Format(_accumulator ?? 0m)} {Symbol(_pendingOperator)} " : string.Empty)
                     + string.Format(CultureInfo.InvariantCulture, format, Format(x));
        Display = Format(result.Value);
        _startNewEntry = true;
    }

    private void Negate()
    {
        if (_isError || Display == "0")
            return;
        // Only the sign text changes and _startNewEntry stays as it was, so a negated result is
        // still replaced by the next digit.
        Display = Display.StartsWith('-') ? Display[1..] : "-" + Display;
    }

    private void Backspace()
    {
        if (_isError)
        {
            Clear();
            return;
        }
        if (_startNewEntry)
            return;
        var text = Display[..^1];
        // Removing the last character of "7" or "-7" leaves "0".
        Display = text is "" or "-" ? "0" : text;
    }

    private void ClearEntry()
    {
        if (_isError)
        {
            Clear();
            return;
        }
        // The pending operation survives CE, and the setter marks an operand entered, so 5 + CE =
        // gives 5.
        Display = "0";
        _startNewEntry = false;
    }

    private void Clear()
    {
        // This assignment sets _operandEntered, so it has to come before that flag is reset below.
        Display = "0";
        Expression = string.Empty;
        _accumulator = null;
        _pendingOperator = null;
        _lastOperator = null;
        _lastOperand = 0m;
        _startNewEntry = true;
        _operandEntered = false;
        _isError = false;
    }

    private void MemoryRecall()
    {
        if (!HasMemory)
            return;
        if (_isError)
            Clear();
        Display = Format(_memory);
        _startNewEntry = true;
    }

    private void Memory(Func<decimal, decimal> update)
    {
        if (_isError)
            return;
        try
        {
            // If M+ or M− overflows, the exception comes before the assignment, so _memory keeps
            // its old value.
            _memory = update(_memory);
            HasMemory = true;
        }
        catch (OverflowException)
        {
            SetError("Overflow");
        }
        _startNewEntry = true;
    }

    private bool TryApply(decimal left, string op, decimal right, out decimal result)
    {
        result = 0m;
        // Checked up front because decimal division by zero throws DivideByZeroException, which
        // the catch below does not handle.
        if (op == "/" && right == 0m)
        {
            SetError("Cannot divide by zero");
            return false;
        }
        try
        {
            // Callers pass only +, -, * or /, so the default arm is division.
            result = op switch
            {
                "+" => left + right,
                "-" => left - right,
                "*" => left * right,
                _ => left / right,
            };
            return true;
        }
        catch (OverflowException)
        {
            SetError("Overflow");
            return false;
        }
    }

    private void SetError(string message)
    {
        // The message replaces Display, so CurrentValue reads 0 until a clearing key; Expression
        // and memory are left as they were.
        Display = message;
        _isError = true;
        _accumulator = null;
        _pendingOperator = null;
        _lastOperator = null;
        _startNewEntry = true;
    }

    private static string Symbol(string op) => op switch
    {
        "*" => "×",
        "/" => "÷",
        "-" => "−",
        _ => op,
    };

    /// <summary>At most 16 significant digits, no trailing zeros.</summary>
    private static string Format(decimal value)
    {
        // Decimal places are 16 minus the integer digits, never below 0: 1/3 shows
        // 0.333333333333333 (15 places), and a 17-digit integer is kept whole.
        var rounded = Math.Round(value, Math.Max(0, MaxDigits - IntegerDigits(value)), MidpointRounding.AwayFromZero);
        return rounded.ToString("0.################", CultureInfo.InvariantCulture);
    }

    private static int IntegerDigits(decimal value)
    {
        var integer = Math.Truncate(Math.Abs(value));
        // Zero counts as one digit: -123.45 gives 3, 0.5 gives 1.
        return integer == 0m ? 1 : integer.ToString(CultureInfo.InvariantCulture).Length;
    }
}
