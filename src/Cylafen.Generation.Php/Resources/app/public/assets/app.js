// Pide confirmación antes de enviar los formularios marcados con data-confirm (eliminar).
document.addEventListener('submit', function (event) {
    var message = event.target.getAttribute('data-confirm');
    if (message && !window.confirm(message)) {
        event.preventDefault();
    }
});
