/*
 * Shows a constant usage-terms text in a read-only, scrollable, resizable window, with a close
 * button in a strip along the bottom. All controls are built in the constructor. The button's
 * position is recomputed whenever its panel resizes and once when the form is first shown, so it
 * stays in the bottom-right corner. Closing the form with the button or with Esc returns the OK
 * dialog result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WorkspaceRelay
{
    /// <summary>
    /// Declares no fields; all of its state lives in the child controls that the constructor
    /// creates.
    /// </summary>
    public class TermsForm : Form
    {
        /// <summary>
        /// Verbatim string: line breaks are kept as typed, and each doubled quote stands for one
        /// quote character. Sections are separated only by blank lines. The constructor normalizes
        /// the line endings before display, so the way the source file stores them does not matter.
        /// </summary>
        private const string TermsText = @"NORMAS DE USO Y RESPONSABILIDAD
JalneRio WorkSpace Mail Relay - Versión 1.0.2 - Año 2026
Buenos Aires - Argentina

Lea atentamente este documento. El uso del programa implica la aceptación de estas normas.


1. TITULARIDAD Y PROPIEDAD INTELECTUAL

Este programa, su código fuente, su nombre, su logotipo y su documentación son Propiedad Intelectual de JalneRio. El software está protegido por las leyes de derecho de autor de la República Argentina y por los tratados internacionales indicados en el punto 8.

Sin autorización escrita de JalneRio queda prohibido: (a) eliminar o alterar los avisos de autoría, el logotipo o estas normas; (b) presentar el programa como obra propia; (c) venderlo, alquilarlo o sublicenciarlo; (d) redistribuirlo modificado; (e) realizar ingeniería inversa, salvo en la medida en que la ley aplicable lo permita expresamente.


2. LICENCIA DE USO

JalneRio desarrolló este software sin fines de lucro y otorga al Usuario una licencia de uso gratuita, no exclusiva, intransferible y revocable. La licencia no implica cesión de la propiedad intelectual.


3. NORMAS DE USO

El Usuario se compromete a:

a) Usar el programa únicamente para fines lícitos y solo con cuentas, dominios y servidores propios o con autorización expresa de su titular.

b) Cumplir los Términos de Servicio, la Política de Uso Aceptable y los límites de envío de Google Workspace (o del proveedor de correo que utilice).

c) No emplearlo para enviar correo masivo no solicitado (spam), phishing, suplantación de identidad, malware, acoso, fraude ni contenido ilegal.

d) Proteger sus credenciales (contraseñas de aplicación), limitar las direcciones IP permitidas y no exponer el puerto del servidor local a Internet sin controles. Un servidor mal protegido puede ser usado por terceros para enviar correo en su nombre.

e) Mantener copias de seguridad y verificar el funcionamiento en un entorno de prueba antes de usarlo en producción.

f) Cumplir la normativa de protección de datos personales respecto de los correos que procese. El programa conserva copias de los mensajes (carpetas Cola, Enviados y Fallidos) y registros con remitente, destinatarios y asunto; el Usuario es responsable de protegerlos y eliminarlos según sus obligaciones legales (la configuración permite purgar los registros y definir los días de conservación).


4. RESPONSABILIDAD DEL USUARIO

El uso del programa, su configuración y todas las consecuencias que de ello deriven son responsabilidad exclusiva del Usuario, sea que lo utilice de forma correcta, incorrecta, negligente o con fines indebidos.


5. SIN GARANTÍAS

El programa se entrega «tal cual» (""as is""), sin garantías de ningún tipo, expresas o implícitas, incluidas las de comerciabilidad, idoneidad para un fin determinado, disponibilidad, ausencia de errores o entrega efectiva de los correos. Pueden producirse errores, demoras, duplicaciones o pérdida de mensajes.


6. LIMITACIÓN DE RESPONSABILIDAD

JalneRio no es responsable por los daños y perjuicios, directos o indirectos, que pudiera provocar el uso del programa, bien o mal intencionado, ni por su imposibilidad de uso. Esto incluye, entre otros: pérdida o retraso de correos, pérdida de datos, lucro cesante, interrupción de actividades, bloqueo o suspensión de cuentas por parte de Google u otros proveedores, sanciones, reclamos de terceros y usos realizados por personas no autorizadas.

Esta limitación rige en la máxima medida permitida por la ley aplicable y no excluye la responsabilidad que, por normas imperativas, no pueda excluirse.


7. INDEMNIDAD

El Usuario mantendrá indemne a JalneRio frente a cualquier reclamo, sanción o gasto de terceros o de autoridades que se origine en el uso que haga del programa.


8. MARCO LEGAL DE REFERENCIA (no exhaustivo)

Normas y tratados internacionales sobre software y propiedad intelectual:
- Convenio de Berna para la Protección de las Obras Literarias y Artísticas (Acta de París, 1971): protección automática de las obras, incluidos los programas de computación, sin necesidad de registro.
- Acuerdo sobre los Aspectos de los Derechos de Propiedad Intelectual relacionados con el Comercio - ADPIC / TRIPS (OMC, 1994): los programas de ordenador se protegen como obras literarias.
- Tratado de la OMPI sobre Derecho de Autor - WCT (1996): reconoce la protección de los programas de ordenador como obras literarias.

Normas internacionales sobre uso indebido de sistemas y comunicaciones:
- Convenio sobre la Ciberdelincuencia (Budapest, 2001): acceso ilícito, interceptación, interferencia de datos y sistemas, y abuso de dispositivos.
- Normas de protección de datos y de comunicaciones comerciales del país del destinatario, por ejemplo: Reglamento (UE) 2016/679 (RGPD/GDPR), Directiva 2002/58/CE (ePrivacy) y CAN-SPAM Act (EE.UU.).

Legislación de la República Argentina:
- Ley 11.723 - Régimen Legal de la Propiedad Intelectual, modificada por la Ley 25.036, que incluye expresamente los programas de computación (fuente y objeto) y sus contratos de licencia de uso.
- Ley 26.388 - Delitos Informáticos (modificatoria del Código Penal).
- Ley 27.411 - Aprobación de la adhesión de Argentina al Convenio sobre Ciberdelincuencia de Budapest.
- Ley 25.326 - Protección de los Datos Personales.
- Código Civil y Comercial de la Nación (contratos y responsabilidad civil).

Las normas pueden modificarse con el tiempo; el Usuario debe verificar la legislación vigente en su país.


9. LEY APLICABLE

Estas normas se rigen por las leyes de la República Argentina, sin perjuicio de las normas imperativas de otros países que resulten aplicables al Usuario. Toda controversia se someterá a los tribunales competentes de Buenos Aires, Argentina.


10. ACEPTACIÓN

El uso del programa implica el conocimiento y la aceptación de estas normas. Si no está de acuerdo, no utilice el software.

Este texto es informativo y no constituye asesoramiento legal.

© 2026 JalneRio - Todos los derechos reservados.
";

        public TermsForm()
        {
            Text = "Normas de uso y responsabilidad - JalneRio WorkSpace Mail Relay";
            this.Icon = Branding.MakeIcon(32);
            ShowInTaskbar = false;
            // Centering on the parent applies when the form is shown with an owner.
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 620);
            // Keeps the text box and the button strip usable when the user shrinks the window.
            MinimumSize = new Size(560, 420);
            // Set before the children are created; controls without their own font inherit this
            // one, and the text box overrides it with 10 pt.
            Font = new Font("Segoe UI", 9.5f);

            TextBox box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            // Only a vertical scrollbar, so the multiline box wraps long paragraphs to its width
            // instead of scrolling sideways.
            box.ScrollBars = ScrollBars.Vertical;
            box.BackColor = System.Drawing.Color.White;
            box.Font = new Font("Segoe UI", 10f);
            box.Dock = DockStyle.Fill;
            // First collapses CRLF to LF, then turns every LF into CRLF, so "a\nb" and "a\r\nb"
            // both become "a\r\nb". Going through LF first keeps existing CRLF pairs from turning
            // into CR CR LF.
            box.Text = TermsText.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Puts the caret at the start of the text with nothing selected.
            box.Select(0, 0);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            // A height of 52 holds the 34-pixel button with 9 pixels above and below: (52 - 34) /
            // 2 = 9, which matches the starting Top.
            bottom.Height = 52;
            Button close = new Button();
            close.Text = "Cerrar";
            close.Size = new Size(110, 34);
            // Based on the panel's width before it is docked, so this is only a first position;
            // the Resize and Shown handlers move the button to its real place.
            close.Location = new Point(bottom.Width - 126, 9);
            // On a form shown as a dialog, clicking a button that has a DialogResult closes the
            // form with that result, so no click handler is needed.
            close.DialogResult = DialogResult.OK;
            bottom.Controls.Add(close);
            // Right-aligns the button with a 16-pixel margin and centers it vertically. With a
            // client width of 760 and a height of 52, Left = 760 - 110 - 16 = 634 and Top = 9.
            // Math.Max keeps Top from going negative if the strip is ever shorter than the button.
            bottom.Resize += delegate(object o, EventArgs ev) { close.Left = bottom.ClientSize.Width - close.Width - 16; close.Top = Math.Max(0, (bottom.ClientSize.Height - close.Height) / 2); };
            // Repeats the same placement once, when the form is first displayed and the docked
            // panel has its final width.
            Shown += delegate(object o, EventArgs ev) { close.Left = bottom.ClientSize.Width - close.Width - 16; close.Top = Math.Max(0, (bottom.ClientSize.Height - close.Height) / 2); };

            // Docking runs in reverse of the add order here: the bottom panel, added last, takes
            // its strip first, and the box then fills only the space that remains instead of
            // sliding under the panel.
            Controls.Add(box);
            Controls.Add(bottom);
            // Esc clicks the close button, so it also closes the form with the OK result.
            CancelButton = close;
        }
    }
}
