// Part of the SQL Server stand-in: splits a T-SQL batch into tokens and statements (with IF/ELSE and
// BEGIN...END blocks), so each statement can be run on SQLite in turn.
using System;
using System.Collections.Generic;
using System.Text;

namespace GarmeTor.StandIns.SqlServer
{
    /// <summary>
    /// Turns a batch into statements in two passes. Tokenize reads the text once, dropping
    /// whitespace and comments. Parse, ParseStatement and Collect then share one position index
    /// into the token list. ParseStatement recurses into IF branches and BEGIN...END bodies.
    /// Collect gives each plain statement its tokens until a listed keyword at parenthesis depth 0
    /// starts another, with exceptions for CASE...END, INSERT...SELECT, UPDATE...SET and set
    /// operators.
    /// </summary>
    public enum TokenKind { Word, Variable, SystemVariable, String, Number, Quoted, Symbol, Open, Close, Comma, Semicolon }

    public class Token
    {
        public TokenKind Kind;
        public string Text;
        public bool Unicode;

        public string Upper { get { return Text.ToUpperInvariant(); } }

        public bool Is(string word)
        {
            return Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsSymbol(string symbol)
        {
            return Kind == TokenKind.Symbol && Text == symbol;
        }

        public override string ToString()
        {
            if (Kind == TokenKind.String) return (Unicode ? "N'" : "'") + Text.Replace("'", "''") + "'";
            if (Kind == TokenKind.Quoted) return "[" + Text + "]";
            return Text;
        }
    }

    public abstract class Statement { }

    public class SimpleStatement : Statement
    {
        public List<Token> Tokens;
        public string Keyword { get { return Tokens[0].Upper; } }
        public override string ToString() { return string.Join(" ", Tokens); }
    }

    public class IfStatement : Statement
    {
        public List<Token> Condition;
        public Statement Then, Else;
    }

    public class BlockStatement : Statement
    {
        public List<Statement> Body = new List<Statement>();
    }

    public class SqlSyntaxException : Exception
    {
        public SqlSyntaxException(string message) : base(message) { }
    }

    public static class SqlParser
    {
        static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "IF", "ELSE", "BEGIN", "END", "COMMIT", "ROLLBACK",
            "CREATE", "DROP", "ALTER", "EXEC", "EXECUTE", "PRINT", "RETURN", "WHILE", "TRUNCATE", "RAISERROR", "OPEN", "CLOSE", "USE"
        };

        public static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int depth = 0;
                    do
                    {
                        if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { depth++; i += 2; }
                        else if (sql[i] == '*' && i + 1 < sql.Length && sql[i + 1] == '/') { depth--; i += 2; }
                        else i++;
                    } while (depth > 0 && i < sql.Length);
                    continue;
                }
                bool unicode = (c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'';
                if (c == '\'' || unicode)
                {
                    if (unicode) i++;
                    var text = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= sql.Length) throw new SqlSyntaxException("Unclosed quotation mark after the character string '" + text + "'.");
                        if (sql[i] == '\'')
                        {
                            if (i + 1 < sql.Length && sql[i + 1] == '\'') { text.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        text.Append(sql[i++]);
                    }
                    tokens.Add(new Token { Kind = TokenKind.String, Text = text.ToString(), Unicode = unicode });
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    // The first closing bracket or double quote ends the name here, so doubled
                    // closers are not read as escapes; SQL Server reads ']]' inside a bracketed
                    // name, and '""' inside a double-quoted one, as one literal character.
                    int end = sql.IndexOf(close, i + 1);
                    if (end < 0) throw new SqlSyntaxException("Unclosed quoted identifier.");
                    tokens.Add(new Token { Kind = TokenKind.Quoted, Text = sql.Substring(i + 1, end - i - 1) });
                    i = end + 1;
                    continue;
                }
                if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    int start = i;
                    bool system = c == '@' && i + 1 < sql.Length && sql[i + 1] == '@';
                    i += system ? 2 : 1;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$' || sql[i] == '#' || sql[i] == '@'))
                        i++;
                    string word = sql.Substring(start, i - start);
                    tokens.Add(new Token { Kind = system ? TokenKind.SystemVariable : c == '@' ? TokenKind.Variable : TokenKind.Word, Text = word });
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
                {
                    int start = i;
                    if (c == '0' && i + 1 < sql.Length && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                    {
                        i += 2;
                        while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                    }
                    else
                    {
                        while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                        if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < sql.Length && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+'))
                        {
                            i += 2;
                            while (i < sql.Length && char.IsDigit(sql[i])) i++;
                        }
                    }
                    tokens.Add(new Token { Kind = TokenKind.Number, Text = sql.Substring(start, i - start) });
                    continue;
                }
                TokenKind kind = c == '(' ? TokenKind.Open : c == ')' ? TokenKind.Close : c == ',' ? TokenKind.Comma : c == ';' ? TokenKind.Semicolon : TokenKind.Symbol;
                string symbol = c.ToString();
                if (kind == TokenKind.Symbol && i + 1 < sql.Length)
                {
                    string two = sql.Substring(i, 2);
                    if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>" || two == "+=" || two == "-=")
                        symbol = two;
                }
                tokens.Add(new Token { Kind = kind, Text = symbol });
                i += symbol.Length;
            }
            return tokens;
        }

        public static List<Statement> Parse(string sql)
        {
            var tokens = Tokenize(sql);
            int position = 0;
            var statements = new List<Statement>();
            while (true)
            {
                SkipSemicolons(tokens, ref position);
                if (position >= tokens.Count) break;
                if (tokens[position].Is("END") || tokens[position].Is("ELSE"))
                    throw new SqlSyntaxException("Incorrect syntax near the keyword '" + tokens[position].Upper + "'.");
                statements.Add(ParseStatement(tokens, ref position));
            }
            return statements;
        }

        static void SkipSemicolons(List<Token> tokens, ref int position)
        {
            while (position < tokens.Count && tokens[position].Kind == TokenKind.Semicolon) position++;
        }

        static Statement ParseStatement(List<Token> tokens, ref int position)
        {
            SkipSemicolons(tokens, ref position);
            if (position >= tokens.Count)
                throw new SqlSyntaxException("Incorrect syntax near the end of the batch.");
            Token first = tokens[position];
            if (first.Is("IF"))
            {
                position++;
                var statement = new IfStatement { Condition = Collect(tokens, ref position, true) };
                if (statement.Condition.Count == 0)
                    throw new SqlSyntaxException("Incorrect syntax near the keyword 'IF'.");
                statement.Then = ParseStatement(tokens, ref position);
                SkipSemicolons(tokens, ref position);
                if (position < tokens.Count && tokens[position].Is("ELSE"))
                {
                    position++;
                    statement.Else = ParseStatement(tokens, ref position);
                }
                return statement;
            }
            if (first.Is("BEGIN") && !(position + 1 < tokens.Count && (tokens[position + 1].Is("TRAN") || tokens[position + 1].Is("TRANSACTION") || tokens[position + 1].Is("TRY") || tokens[position + 1].Is("CATCH"))))
            {
                position++;
                var block = new BlockStatement();
                while (true)
                {
                    SkipSemicolons(tokens, ref position);
                    if (position >= tokens.Count)
                        throw new SqlSyntaxException("Incorrect syntax: BEGIN without END.");
                    if (tokens[position].Is("END")) { position++; return block; }
                    block.Body.Add(ParseStatement(tokens, ref position));
                }
            }
            return new SimpleStatement { Tokens = Collect(tokens, ref position, false) };
        }

        /// <summary>
        /// Collects the tokens of one statement (or of an IF condition) up to the next statement's
        /// first keyword at parenthesis depth 0.
        /// </summary>
        static List<Token> Collect(List<Token> tokens, ref int position, bool condition)
        {
            var collected = new List<Token>();
            int depth = 0, caseDepth = 0;
            string kind = condition ? "IF" : tokens[position].Upper;
            bool seenValues = false, seenSet = false;
            while (position < tokens.Count)
            {
                Token token = tokens[position];
                if (depth == 0)
                {
                    if (token.Kind == TokenKind.Semicolon) break;
                    if (token.Kind == TokenKind.Word && StatementStarts.Contains(token.Text) && (collected.Count > 0 || condition))
                    {
                        string word = token.Upper;
                        Token previous = collected.Count > 0 ? collected[collected.Count - 1] : null;
                        bool continues =
                            ((word == "END" || word == "ELSE") && caseDepth > 0) ||
                            (word == "SELECT" && (kind == "INSERT" && !seenValues || previous != null && (previous.Is("UNION") || previous.Is("ALL") || previous.Is("EXCEPT") || previous.Is("INTERSECT")))) ||
                            (word == "SET" && kind == "UPDATE" && !seenSet);
                        if (!continues) break;
                        if (word == "SET" && kind == "UPDATE") seenSet = true;
                        if (word == "END") caseDepth--;
                    }
                    if (token.Is("VALUES")) seenValues = true;
                }
                if (token.Is("CASE")) caseDepth++;
                else if (token.Is("END") && caseDepth > 0 && depth > 0) caseDepth--;
                if (token.Kind == TokenKind.Open) depth++;
                if (token.Kind == TokenKind.Close) depth--;
                collected.Add(token);
                position++;
            }
            return collected;
        }
    }
}
